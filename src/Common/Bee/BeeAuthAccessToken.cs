/*
 * Carries a Bee auth reply: an access token and v2 flag, or error code, message and status.
 */
namespace QuaraNo.Cms.Mailing.Common.Bee
{
    public class BeeAuthAccessToken
    {
        public string? access_token { get; set; }
        public bool? v2 { get; set; }
        // Error Response
        public virtual int? code { get; set; }
        public virtual string? message { get; set; }
        public virtual int? status_code { get; set; }
    }
}
