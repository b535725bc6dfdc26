using System;
using System.Collections.Generic;
using QuaraNo.Cms.Mailing.Controllers;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using QuaraNo.Cms.OAuthServices.Common;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing.Common.Api
{
    /// <summary>
    /// API for apps whose access token is linked to a mailing list: adds members to that list and
    /// reads its members. The list is found from the token through MailingListApiService.
    /// </summary>
    public class MailingMemberApiService
    {
        public readonly MailingService MailingService;
        public readonly MailingListApiService MailingListApiService;

        public MailingMemberApiService(MailingService mailingService, MailingListApiService mailingListApiService)
        {
            MailingService = mailingService;
            MailingListApiService = mailingListApiService;
        }

        /// <summary>
        /// Adds the member as MailingService.AddMember does for the list (double opt-in as the list says), with the app as source.
        /// </summary>
        public bool AddMember(CmsRequestContext requestContext, AppAccessTokenModel token, MailinglistMemberApiModel model)
        {
            using var entityHelper = EntityHelper.Create();
            var link = GetLink(requestContext, entityHelper, token);
            var mailingList = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == link.FkMailingList);
            return MailingService.AddMember(requestContext, entityHelper, mailingList, "API " + link.AppDescription, model);
        }

        /// <summary>
        /// All members of the token's list, with their tags.
        /// </summary>
        public List<MailinglistMemberModel> Members(CmsRequestContext requestContext, AppAccessTokenModel token)
        {
            using var entityHelper = EntityHelper.Create();
            var link = GetLink(requestContext, entityHelper, token);
            var projector = EntityProjector<MailinglistMemberModel>.CreateFromModel();
            var query = new Query()
                .SetTable(MailingMemberFields.Table)
                .AddJoin(MailingMemberFields.Relations.MemberTags, JoinType.Left)
                .AddJoin(MailingMemberTagFields.Relations.Tag, JoinType.Left)
                .AddCondition(MailingMemberFields.FkMailinglist == link.FkMailingList)
                .AddGroupingAndFields(projector)
                .AddOrder(MailingMemberFields.Id);

            return projector.Merge(entityHelper, query);
        }

        /// <summary>
        /// A token that is not linked to a list is refused as unauthorized.
        /// </summary>
        private MailingListApiModel GetLink(CmsRequestContext requestContext, EntityHelper entityHelper, AppAccessTokenModel token)
        {
            return MailingListApiService.GetMailingAppToken(requestContext, entityHelper, token)
                ?? throw new UnauthorizedAccessException("The access token is not linked to a mailing list");
        }
    }
}
