using System;
using System.Collections.Generic;
using QuaraNo.Cms.Mailing.Controllers;
using QuaraNo.Cms.OAuthServices.Common;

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

        public bool AddMember(CmsRequestContext requestContext, AppAccessTokenModel token, MailinglistMemberApiModel model)
        {
            throw new NotImplementedException("issue 9");
        }

        public List<MailinglistMemberModel> Members(CmsRequestContext requestContext, AppAccessTokenModel token)
        {
            throw new NotImplementedException("issue 9");
        }
    }
}
