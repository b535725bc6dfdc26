/*
 * Maps one row of the MailingMemberFields table to typed properties, reading each value with
 * GetValue<T> and writing it through the base indexer under the same field descriptor. Id and
 * FkMailinglist use plain UInt32, while the other key, date and count properties use nullable
 * types.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	public class MailingMemberEntity : EntityBase
	{
		public MailingMemberEntity() : base(MailingMemberFields.Table)
		{ }

		public UInt32 Id
		{
			get { return GetValue<UInt32>(MailingMemberFields.Id.Field); }
			set { this[MailingMemberFields.Id.Field] = value; }
		}

		public UInt32 FkMailinglist
		{
			get { return GetValue<UInt32>(MailingMemberFields.FkMailinglist.Field); }
			set { this[MailingMemberFields.FkMailinglist.Field] = value; }
		}

		public UInt32? FkActivity
		{
			get { return GetValue<UInt32?>(MailingMemberFields.FkActivity.Field); }
			set { this[MailingMemberFields.FkActivity.Field] = value; }
		}

		public DateTime? DateCreated
		{
			get { return GetValue<DateTime?>(MailingMemberFields.DateCreated.Field); }
			set { this[MailingMemberFields.DateCreated.Field] = value; }
		}

		/// <summary>
		/// Exposed as Status but stored in the State field; MailingMemberFieldAttribute maps
		/// MailingMemberFieldIndex.Status to that same field, so both names refer to one column.
		/// </summary>
		public eMailingMemberStatus Status
		{
			get { return GetValue<eMailingMemberStatus>(MailingMemberFields.State.Field); }
			set { this[MailingMemberFields.State.Field] = value; }
		}

		public String Name
		{
			get { return GetValue<String>(MailingMemberFields.Name.Field); }
			set { this[MailingMemberFields.Name.Field] = value; }
		}

		public String Aanhef
		{
			get { return GetValue<String>(MailingMemberFields.Aanhef.Field); }
			set { this[MailingMemberFields.Aanhef.Field] = value; }
		}

		public String Email
		{
			get { return GetValue<String>(MailingMemberFields.Email.Field); }
			set { this[MailingMemberFields.Email.Field] = value; }
		}

		/// <summary>
		/// Nullable, so an unset count stays distinct from zero; in C# incrementing a null UInt32?
		/// leaves it null rather than making it 1.
		/// </summary>
		public UInt32? ErrorCount
		{
			get { return GetValue<UInt32?>(MailingMemberFields.ErrorCount.Field); }
			set { this[MailingMemberFields.ErrorCount.Field] = value; }
		}

		public DateTime? DateModified
		{
			get { return GetValue<DateTime?>(MailingMemberFields.DateModified.Field); }
			set { this[MailingMemberFields.DateModified.Field] = value; }
		}
	}

}
