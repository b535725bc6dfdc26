/*
 * Exposes one row of the MailingListOauthFields table as typed properties: each getter reads
 * through GetValue<T> with a field descriptor, and each setter writes through the base indexer
 * with that same descriptor, so a property's type has to match what its field stores.
 */
using System;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Entities
{
	public class MailingListOauthEntity : EntityBase
	{
		public MailingListOauthEntity() : base(MailingListOauthFields.Table)
		{ }

		public UInt32 Id
		{
			get { return GetValue<UInt32>(MailingListOauthFields.Id.Field); }
			set { this[MailingListOauthFields.Id.Field] = value; }
		}

		public UInt32? FkCmsMailing
		{
			get { return GetValue<UInt32?>(MailingListOauthFields.FkCmsMailing.Field); }
			set { this[MailingListOauthFields.FkCmsMailing.Field] = value; }
		}

		public UInt32? FkCmsOauthAccessToken
		{
			get { return GetValue<UInt32?>(MailingListOauthFields.FkCmsOauthAccessToken.Field); }
			set { this[MailingListOauthFields.FkCmsOauthAccessToken.Field] = value; }
		}

		public DateTime? DateModified
		{
			get { return GetValue<DateTime?>(MailingListOauthFields.DateModified.Field); }
			set { this[MailingListOauthFields.DateModified.Field] = value; }
		}
	}

}
