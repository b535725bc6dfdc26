/*
 * Marks a property with a MailingMemberTagFieldIndex and resolves that index to the matching
 * MailingMemberTagFields descriptor through Field.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	[AttributeUsage(AttributeTargets.Property)]
	public class MailingMemberTagFieldAttribute : EntityFieldReferenceAttribute
	{
		public MailingMemberTagFieldIndex FieldIndex { get; set; }

		public MailingMemberTagFieldAttribute(MailingMemberTagFieldIndex field)
		{
			FieldIndex = field;
		}

		public override iEntityField Field
		{
			get
			{
				switch (FieldIndex)
				{
					case MailingMemberTagFieldIndex.Id:
						return MailingMemberTagFields.Id;
					case MailingMemberTagFieldIndex.FkMailingMember:
						return MailingMemberTagFields.FkMailingMember;
					case MailingMemberTagFieldIndex.FkTag:
						return MailingMemberTagFields.FkTag;
				}
				// Any index outside the three cases above yields null, so a caller receives null
				// rather than an exception.
				return null;
			}
		}
	}
}
