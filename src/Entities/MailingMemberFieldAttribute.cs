/*
 * Ties a property to one MailingMember column: the constructor stores a MailingMemberFieldIndex,
 * and Field resolves it to the matching MailingMemberFields descriptor.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	[AttributeUsage(AttributeTargets.Property)]
	public class MailingMemberFieldAttribute : EntityFieldReferenceAttribute
	{
		public MailingMemberFieldIndex FieldIndex { get; set; }

		public MailingMemberFieldAttribute(MailingMemberFieldIndex field)
		{
			FieldIndex = field;
		}

		public override iEntityField Field
		{
			get
			{
				switch (FieldIndex)
				{
					case MailingMemberFieldIndex.Id:
						return MailingMemberFields.Id;
					case MailingMemberFieldIndex.FkMailinglist:
						return MailingMemberFields.FkMailinglist;
					case MailingMemberFieldIndex.DateCreated:
						return MailingMemberFields.DateCreated;
					// The enum name Status resolves to the State field, the same column that
					// MailingMemberEntity.Status reads and writes.
					case MailingMemberFieldIndex.Status:
						return MailingMemberFields.State;
					case MailingMemberFieldIndex.DateModified:
						return MailingMemberFields.DateModified;
					case MailingMemberFieldIndex.Name:
						return MailingMemberFields.Name;
					case MailingMemberFieldIndex.Email:
						return MailingMemberFields.Email;
					case MailingMemberFieldIndex.ErrorCount:
						return MailingMemberFields.ErrorCount;
					case MailingMemberFieldIndex.Aanhef:
						return MailingMemberFields.Aanhef;
					case MailingMemberFieldIndex.FkActivity:
						return MailingMemberFields.FkActivity;
				}
				// Returned for any index without a case above; the order of the cases does not
				// matter, because each value is matched by equality.
				return null;
			}
		}
	}

}
