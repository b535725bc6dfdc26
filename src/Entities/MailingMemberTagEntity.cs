/*
 * Maps one row of the MailingMemberTagFields table: an Id plus two nullable key values,
 * FkMailingMember and FkTag, each read with GetValue<T> and written through the base indexer using
 * the same field descriptor.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	public class MailingMemberTagEntity : EntityBase
	{
		public MailingMemberTagEntity() : base(MailingMemberTagFields.Table)
		{ }

		public UInt32 Id
		{
			get { return GetValue<UInt32>(MailingMemberTagFields.Id.Field); }
			set { this[MailingMemberTagFields.Id.Field] = value; }
		}

		public UInt32? FkMailingMember
		{
			get { return GetValue<UInt32?>(MailingMemberTagFields.FkMailingMember.Field); }
			set { this[MailingMemberTagFields.FkMailingMember.Field] = value; }
		}

		public UInt32? FkTag
		{
			get { return GetValue<UInt32?>(MailingMemberTagFields.FkTag.Field); }
			set { this[MailingMemberTagFields.FkTag.Field] = value; }
		}
	}
}
