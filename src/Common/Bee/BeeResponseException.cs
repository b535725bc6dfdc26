/*
 * Wraps a failed Bee auth reply as a bad-request CMS exception carrying the reply's message.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Common;

namespace QuaraNo.Cms.Mailing.Common.Bee;

public class BeeResponseException : CmsExceptionBase
{
    public BeeResponseException(BeeAuthAccessToken accessToken) : base(HttpStatusCodes.BadRequest, accessToken.message)
    {
    }
}
