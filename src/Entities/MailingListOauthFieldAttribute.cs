/*
 * Lets a property name one MailingListOauth column by enum value; Field turns that value into the
 * matching MailingListOauthFields descriptor.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	[AttributeUsage(AttributeTargets.Property)]
	public class MailingListOauthFieldAttribute : EntityFieldReferenceAttribute
	{
		public MailingListOauthFieldIndex FieldIndex { get; set; }

		public MailingListOauthFieldAttribute(MailingListOauthFieldIndex field)
		{
			FieldIndex = field;
		}

		public override iEntityField Field
		{
			get
			{
				switch (FieldIndex)
				{
					case MailingListOauthFieldIndex.Id:
						return MailingListOauthFields.Id;
					case MailingListOauthFieldIndex.FkCmsMailing:
						return MailingListOauthFields.FkCmsMailing;
					case MailingListOauthFieldIndex.FkCmsOauthAccessToken:
						return MailingListOauthFields.FkCmsOauthAccessToken;
					case MailingListOauthFieldIndex.DateModified:
						return MailingListOauthFields.DateModified;
				}
				// Reached only for an enum value with no case above, such as an integer cast to
				// MailingListOauthFieldIndex that names no member, so the caller gets null instead
				// of an exception.
				return null;
			}
		}
	}

}
