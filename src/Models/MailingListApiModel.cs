/*
 * Flattens one mailing list's OAuth link into a single row, together with fields from the OAuth
 * token, OAuth app and account tables.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.OAuthService.Common.Entities;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingListApiModel
    {

        [MailinglistField(MailingListFieldIndex.Id)]
        public uint? FkMailingList { get; set; }

        /// <summary>
        /// Here EntityProjector(true) sits on the OAuth link id and not on FkMailingList. In the
        /// other models it marks Id.
        /// </summary>
        [MailingListOauthField(MailingListOauthFieldIndex.Id)]
        [EntityProjector(true)]
        public uint? FkMailingListOauth { get; set; }

        [OauthTokenField(OauthTokenFieldIndex.FkOauthTokenScope)]
        public uint? FkOauthTokenScope { get; set; }

        [OauthTokenField(OauthTokenFieldIndex.AccessType)]
        public OauthTokenAccessType? AccessType { get; set; }

        [OauthTokenField(OauthTokenFieldIndex.AccessToken)]
        public string AccessToken { get; set; }

        [OauthTokenField(OauthTokenFieldIndex.DateValidTill)]
        public DateTime? DateValidTill { get; set; }

        [OauthAppField(OauthAppFieldIndex.Active)]
        public bool? AppActive { get; set; }

        [OauthAppField(OauthAppFieldIndex.Description)]
        public string AppDescription { get; set; }

        /// <summary>
        /// FkAccount is taken from the token, and Name comes from the account name field, so both
        /// describe the account on the token.
        /// </summary>
        [OauthTokenField(OauthTokenFieldIndex.FkAccount)]
        public uint? FkAccount { get; set; }

        [AccountField(AccountFieldIndex.Name)]
        public string Name { get; set; }
    }
}
