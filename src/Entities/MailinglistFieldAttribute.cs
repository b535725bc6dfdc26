/*
 * Ties a property to one mailing-list column: the constructor stores a MailingListFieldIndex, and
 * Field maps it through a switch to the matching MailingListFields descriptor, with cases for
 * fifteen index values.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	/// <summary>
	/// AllowMultiple = true lets one property carry several of these attributes, each naming its
	/// own field, unlike the MailingListOauth, MailingMember and MailingMemberTag attributes, which
	/// allow only one per property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class MailinglistFieldAttribute : EntityFieldReferenceAttribute
	{
		public MailingListFieldIndex FieldIndex { get; set; }

		public MailinglistFieldAttribute(MailingListFieldIndex field)
		{
			FieldIndex = field;
		}

		public override iEntityField Field
		{
			get
			{
				switch (FieldIndex)
				{
					case MailingListFieldIndex.Id:
						return MailingListFields.Id;
					case MailingListFieldIndex.FkAccountOwner:
						return MailingListFields.FkAccountOwner;
					case MailingListFieldIndex.Validation:
						return MailingListFields.Validation;
					case MailingListFieldIndex.FkDomain:
						return MailingListFields.FkDomain;
					case MailingListFieldIndex.DateCreated:
						return MailingListFields.DateCreated;
					case MailingListFieldIndex.DateModified:
						return MailingListFields.DateModified;
					case MailingListFieldIndex.OptInMessageSubject:
						return MailingListFields.OptInMessageSubject;
					case MailingListFieldIndex.OptInMessageBody:
						return MailingListFields.OptInMessageBody;
					case MailingListFieldIndex.Label:
						return MailingListFields.Label;
					case MailingListFieldIndex.MonitorSubscriptions:
						return MailingListFields.MonitorSubscriptions;
					case MailingListFieldIndex.FkDomainSmtpProfile:
						return MailingListFields.FkDomainSmtpProfile;
					case MailingListFieldIndex.ConfirmPath:
						return MailingListFields.ConfirmPath;
					case MailingListFieldIndex.UnsubscribeTemplate:
						return MailingListFields.UnsubscribeTemplate;
					case MailingListFieldIndex.FkAuthorization:
						return MailingListFields.FkAuthorization;
					case MailingListFieldIndex.DateRemoved:
						return MailingListFields.DateRemoved;
				}
				// Any index value without a case above falls through to null, for example an
				// integer cast to MailingListFieldIndex that names no member.
				return null;
			}
		}
	}

}
