/*
 * Bee token request model that adds nothing to SessionRequestModel.
 */
using QuaraNo.Cms.Models;

namespace QuaraNo.Cms.Mailing.Controllers
{
    public class BeeTokenRequest : SessionRequestModel
    {
        public BeeTokenRequest()
        {

        }

    }
}
