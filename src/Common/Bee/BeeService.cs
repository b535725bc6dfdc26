/*
 * Stores Bee editor templates in the database and fetches the editor's access token. Overview and
 * GetDetails each read through their own short-lived EntityHelper. SaveTemplate either opens its
 * own helper or works in the caller's, joining the caller's transaction when one is open. All
 * template results are built by ToModel, so entities never leave the service. Connect needs no
 * database and uses only Settings and the shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using QuaraNo.Common;
using QuaraNo.Orm.Entities;
using Willow.Cms.Mvc.Entities;

namespace QuaraNo.Cms.Mailing.Common.Bee
{
    /// <summary>
    /// Bee editor templates (stored as MailingBeeTemplateEntity) and the editor's auth token.
    /// </summary>
    public class BeeService
    {
        /// <summary>
        /// One client shared by every instance and call, so each Connect uses the same handler
        /// instead of a new client per token request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public readonly BeeSettings Settings;

        public BeeService(BeeSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// The templates as id and label, ordered by label.
        /// </summary>
        public List<KeyValueModel<uint>> Overview(CmsRequestContext requestContext)
        {
            using (var helper = EntityHelper.Create())
            {
                return helper.FetchCollection<MailingBeeTemplateEntity>(new OrderByCollection(MailingBeeTemplateFields.Label, OrderByDirection.asc))
                    .Select(t => new KeyValueModel<uint>(t.Id, t.Label))
                    .ToList();
            }
        }

        public BeeTemplateModel GetDetails(CmsRequestContext requestContext, uint id)
        {
            return GetDetails<BeeTemplateModel>(requestContext, id);
        }

        /// <summary>
        /// Null when no template has this id.
        /// </summary>
        public T GetDetails<T>(CmsRequestContext requestContext, uint id) where T : BeeTemplateModel, new()
        {
            using (var helper = EntityHelper.Create())
            {
                return ToModel<T>(helper.FetchEntity<MailingBeeTemplateEntity>(MailingBeeTemplateFields.Id == id));
            }
        }

        public BeeTemplateModel SaveTemplate(CmsRequestContext requestContext, BeeTemplateViewModel model)
        {
            using (var helper = EntityHelper.Create())
            {
                return SaveTemplate(helper, requestContext, model);
            }
        }

        /// <summary>
        /// Updates the template with the model's Id, or creates one when there is none. Commits
        /// only when this call opened the transaction.
        /// </summary>
        public BeeTemplateModel SaveTemplate(EntityHelper entityHelper, CmsRequestContext requestContext, BeeTemplateViewModel model)
        {
            // Opens a transaction only when the helper has none. A non-null transHelper means this
            // call owns that transaction and commits below; inside a caller's transaction nothing
            // is committed here.
            var transHelper = entityHelper.InTransaction == false ? entityHelper.Transaction() : null;

            // An Id with no matching row falls through to a new entity, so the save inserts a row
            // instead of failing. DateCreated is set only on that path.
            var entity = (model.Id.HasValue ? entityHelper.FetchEntity<MailingBeeTemplateEntity>(MailingBeeTemplateFields.Id == model.Id.Value) : null)
                ?? new MailingBeeTemplateEntity() { DateCreated = DateTime.Now };
            entity.Label = model.Label;
            entity.Template = model.Template;
            entity.HtmlTemplate = model.HtmlTemplate;
            // Unchanged values leave both the row and DateModified untouched.
            if (entity.IsDirty)
            {
                entity.DateModified = DateTime.Now;
                entity.Save(entityHelper);
            }

            if (transHelper != null)
                entityHelper.Commit();

            return ToModel<BeeTemplateModel>(entity);
        }

        /// <summary>
        /// Posts the client id and secret to the Bee auth URL and answers its token; an error body
        /// throws BeeResponseException.
        /// </summary>
        public BeeAuthAccessToken Connect()
        {
            var body = JsonConvert.SerializeObject(new { client_id = Settings.ClientId, client_secret = Settings.ClientSecret });
            using (var response = Http.PostAsync(Settings.AuthUrl, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
            {
                // A body that parses to null becomes an empty token, so the check below throws
                // BeeResponseException rather than a NullReferenceException.
                var token = JsonConvert.DeserializeObject<BeeAuthAccessToken>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()) ?? new BeeAuthAccessToken();
                // For example, a 401 answer with an error code and message has no access_token, so
                // this throws and passes the parsed body to the exception.
                if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(token.access_token))
                    throw new BeeResponseException(token);
                return token;
            }
        }

        private static T ToModel<T>(MailingBeeTemplateEntity entity) where T : BeeTemplateModel, new()
        {
            if (entity == null)
                return null;
            // T lets callers ask for a subclass such as MailingBeeTemplateModel; any fields the
            // subclass adds keep their defaults.
            return new T()
            {
                Id = entity.Id,
                Label = entity.Label,
                Template = entity.Template,
                HtmlTemplate = entity.HtmlTemplate
            };
        }
    }
}
