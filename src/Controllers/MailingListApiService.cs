/*
 * Reads and creates links between mailing lists and OAuth access tokens. A shared base query joins
 * the mailing-list OAuth link rows to their mailing list, access token, the token's app and its
 * account. Listing and single-token lookup both project that query into MailingListApiModel.
 * AddApp does all its work in one transaction: it loads the list and app, checks authorization,
 * gathers the app's scopes, issues a token through OauthService and saves the link row before
 * committing.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Common.Entities;
using QuaraNo.Orm.Entities;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.OAuthServices;
using QuaraNo.Cms.OAuthService.Common.Entities;
using System.Linq;
using QuaraNo.Cms.OAuthServices.Common;
using QuaraNo.Orm;
using QuaraNo.Cms.Extensions.RequestContext;

namespace QuaraNo.Cms.Mailing.Controllers
{
    public class MailingListApiService
    {
        public readonly OauthService OauthService;

        public MailingListApiService(OauthService oauthService)
        {
            OauthService = oauthService;
        }

        /// <summary>
        /// The app and account joins go through the access-token join, so projections over this
        /// query can read columns from the link, list, token, app and account tables together.
        /// </summary>
        protected Query MailingListOAuthAppQuery()
        {
            return new Query()
                .SetTable(MailingListOauthFields.Table)

                .AddJoin(MailingListOauthFields.Relations.MailingList)
                .AddJoin(MailingListOauthFields.Relations.CmsOauthAccessToken)
                .AddJoin(OauthTokenFields.Relations.OAuthApp)
                .AddJoin(OauthTokenFields.Relations.Account)
                ;
        }

        /// <summary>
        /// Returns only the links of pager.FkMailingList. Ordering by link id keeps page boundaries
        /// stable between requests.
        /// </summary>
        public List<MailingListApiModel> OverviewTokens(CmsRequestContext requestContext, MailingListApiAutoloadModel pager)
        {
            using var entityHelper = EntityHelper.Create();

            var projector = EntityProjector<MailingListApiModel>.CreateFromModel();
            var query = MailingListOAuthAppQuery()
                .AddCondition(MailingListFields.Id == pager.FkMailingList)
                .AddGroupingAndFields(
                    projector
                    )
                .AddOrder(MailingListOauthFields.Id)
                .UsePager(pager);


            return projector.Merge(entityHelper, query);
        }

        /// <summary>
        /// Uses the caller's entityHelper and does not dispose it, so the lookup can run inside the
        /// caller's transaction. Returns null when no link exists for token.FkOauthToken.
        /// </summary>
        public MailingListApiModel? GetMailingAppToken(CmsRequestContext requestContext, EntityHelper entityHelper, AppAccessTokenModel token)
        {
            var projector = EntityProjector<MailingListApiModel>.CreateFromModel();
            var query = MailingListOAuthAppQuery()
                .AddCondition(OauthTokenFields.Id == token.FkOauthToken)

                ;



            return projector.Merge(entityHelper, query).FirstOrDefault();
        }

        /// <summary>
        /// Only active apps are returned, sorted by description and projected to Id and Label.
        /// </summary>
        public List<ApiOauthAppModel> GetOAuthApps()
        {
            using var entityHelper = EntityHelper.Create();

            var projector = EntityProjector<ApiOauthAppModel>.CreateFromModel();
            var query = new Query()
                .SetTable(OauthAppFields.Table)
                .AddCondition(OauthAppFields.Active == true)
                .AddOrder(OauthAppFields.Description)

                ;

            return projector.Merge(entityHelper, query);

        }

        public bool AddApp(CmsRequestContext requestContext, MailingListApiAddViewModel model)
        {
            using var entityHelper = EntityHelper.Create();


            // Token creation and link saving below use this same entityHelper. Commit is reached
            // only if nothing before it throws.
            entityHelper.Transaction();


            var mailingList = entityHelper.FetchEntity<MailingListEntity>(MailingListFields.Id == model.FkCmsMailing) ?? throw new Exception("Mailing not found");

            var app = entityHelper.FetchEntity<OauthAppEntity>(OauthAppFields.Id == model.FkOAuthApp) ?? throw new Exception("App not found");


            // A mailing list without an authorization can never have apps added.
            if (!mailingList.FkAuthorization.HasValue)
            {
                throw new Exception("Mailinglist requires an authorization");
            }

            if (!requestContext.IsAuthorized(mailingList.FkAuthorization.Value))
            {
                throw new Exception("Account is not authorized for this mailinglist");
            }

            // Collects the scope strings attached to the app through its app-scope join table.
            var scopes = entityHelper.FetchListSingleField<string>(
                OauthScopeFields.Scope,
                new Query().SetTable(OauthAppFields.Table)
                .AddJoin(OauthAppFields.Relations.Scope)
                .AddJoin(OauthAppScopeFields.Relations.CmsOauthScope)
                .AddCondition(OauthAppFields.Id == app.Id)
                );

            // Issues the token for the current account with the Code access type and every scope
            // the app holds.
            var token = OauthService.CreateAccessToken(entityHelper, app, requestContext.Account.Id.Value, null, OauthTokenAccessType.Code, scopes, 1825);

            MailingListOauthEntity newMailinglistApp = new()
            {
                FkCmsMailing = mailingList.Id,
                FkCmsOauthAccessToken = token.Id,
                DateModified = DateTime.Now
            };
            newMailinglistApp.Save(entityHelper);

            entityHelper.Commit();


            // Always returns true, because every failure surfaces as an exception instead.
            return true;


        }

        /// <summary>
        /// Projection target for GetOAuthApps; the attributes bind each property to an OAuth app
        /// column.
        /// </summary>
        public class ApiOauthAppModel
        {
            [OauthAppField(OauthAppFieldIndex.OauthAppId)]
            public uint Id { get; set; }
            [OauthAppField(OauthAppFieldIndex.Label)]

            public string Label{ get; set; }

        }


    }
}
