/*
 * Serves the admin portal's mailing module: pages, JSON endpoints and two public pages for
 * mailings, mailing lists, members, send logs, Excel imports and Bee templates. Most actions
 * follow one shape: read a JSON body, check ModelState or required ids, hand off to an injected
 * service or helper, then wrap the outcome in a response whose Succes flag follows whether data
 * came back. Editors load a record together with FormData (option lists for dropdowns), then save,
 * delete or send it through separate actions. A mailing's Bee template is looked up by its foreign
 * key, or else falls back to a per-domain template kept in the key/value store. Excel imports are
 * two steps: upload a file, then confirm it with an import that reports progress over server-sent
 * events.
 */
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Session;
using QuaraNo.Orm.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.Html;
using QuaraNo.Cms.Models;
using QuaraNo.Cms.Portal;
using QuaraNo.Cms.Portal.Cards;
using QuaraNo.Cms.Portal.Controllers;
using QuaraNo.Cms.Portal.Domain;
using QuaraNo.Cms.Requests;
using QuaraNo.Cms.Signals;
using QuaraNo.Cms.Signals.Models;
using QuaraNo.Cms.Mailing.Common.Bee;
using QuaraNo.Common;
using QuaraNo.Common.Mail;
using QuaraNo.Common.Mimetypes;
using QuaraNo.Common.Convert;
using QuaraNo.Orm;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.WebUtilities;
using QuaraNo.Cms.OAuthService;
using Microsoft.AspNetCore.Http.Extensions;
using QuaraNo.Cms.Mailing.Common;
using QuaraNo.Cms.Mailing.Entities;

namespace QuaraNo.Cms.Mailing.Controllers
{
	/// <summary>
	/// Every action needs the Admin or Editor role unless it sets its own attribute; Confirm and
	/// Unsubscribe opt out with AuthorizationRequired(false) so that mail recipients can reach
	/// them.
	/// </summary>
	[AuthorizationRequired(CmsAuthorizationRoles.Admin | CmsAuthorizationRoles.Editor)]
	public class CmsMailingController : PortalControllerBase
	{
		/// <summary>
		/// Used only by ImportMailingFileConfirm, to log exceptions raised while the import
		/// streams.
		/// </summary>
		public readonly ILogger Logger;

		/// <summary>
		/// Injected services. Some actions resolve BeeService, MailingService or
		/// MailingListApiService from RequestContext instead of using these fields.
		/// </summary>
		public readonly ISendMailingService SendMailingService;
		public readonly MailingListMessagesService MailingListMessagesService;
		public readonly MailinglistHelper MailingListHelper;
		public readonly MailingDetailService MailingDetailService;
		public readonly MailingService MailingService;
		public readonly DomainHelper DomainHelper;
		public readonly MailingMemberHelper MailingMemberHelper;
		public readonly MailingListApiService MailingListApiService;
		public readonly BeeService BeeService;
    public readonly CmsKeyValueStoreHelper KeyValueStoreHelper;

    /// <summary>
    /// Stores the injected services in fields and passes the request context to the portal base
    /// class.
    /// </summary>
    public CmsMailingController(ILogger<CmsMailingController> logger, CmsRequestContext requestContext, ISendMailingService sendMailingService, MailingListMessagesService mailingListMessagesService, MailinglistHelper mailinglistHelper, MailingDetailService mailingDetailService, MailingListApiService mailingListApiService, MailingService mailingService, DomainHelper domainHelper, MailingMemberHelper mailingMemberHelper, BeeService beeService, CmsKeyValueStoreHelper keyValueStoreHelper) : base(requestContext)
		{
			this.Logger = logger;
			this.SendMailingService = sendMailingService;
			this.MailingListMessagesService = mailingListMessagesService;
			this.MailingListApiService = mailingListApiService;
			this.MailingListHelper = mailinglistHelper;
			this.MailingDetailService = mailingDetailService;
			this.MailingService = mailingService;
			this.DomainHelper = domainHelper;
			this.MailingMemberHelper = mailingMemberHelper;
			this.BeeService = beeService;
      this.KeyValueStoreHelper = keyValueStoreHelper;
    }

		/// <summary>
		/// The property name is lowercase and binds from the JSON body of SearchTags.
		/// </summary>
		public class SearchTagsModel
		{
			public string search { get; set; }
		}
    /// <summary>
    /// Returns the tags that contain the search term anywhere, for tag autocompletion in the
    /// client.
    /// </summary>
    [AjaxRequest]
    public IActionResult SearchTags([FromBody] SearchTagsModel model)
		{
			// Succes starts as true, so an empty or blank term gives a successful response with no
			// Data rather than an error.
			var result=new VerboseResponseResult() { Succes = true };
			string search;
      if (!string.IsNullOrEmpty(search = model.search.Slim()))
      {
        using (var helper = EntityHelper.Create())
        {
          // The term is wrapped in % on both sides, so "news" matches "newsletter" and "technews"
          // alike; the result is the matching tag strings only.
          result.Data = helper.FetchListSingleField<string>(TagFields.Tag, TagFields.Tag%("%"+search+"%"));
          result.Succes = true;
        }
      }
			return this.Json(result);
    }
    
    /// <summary>
    /// Public link from an opt-in mail. The id identifies the pending subscription, and an empty id
    /// gives a not-found page.
    /// </summary>
    [AuthorizationRequired(false)]
		public IActionResult Confirm(string id)
		{
			if(string.IsNullOrEmpty(id)) throw new PageNotFoundException();
			using (var handler = EntityHelper.Create())
			{
				// The confirmation runs inside a transaction, and Commit is reached only if
				// ConfirmSubscription returns without throwing.
				handler.Transaction();
				this.MailingService.ConfirmSubscription(handler, this.RequestContext, id);
				handler.Commit();
			}

			return this.View("~/Mailing/Views/CmsMailing/Confirm.cshtml");
		}

		/// <summary>
		/// The explicit route gives the URL shape that the default UnsubscribeTemplate in
		/// MailingListNew points to.
		/// </summary>
		[AuthorizationRequired(false), Route("mailing/Unsubscribe/{id}")]
		public IActionResult Unsubscribe(string id)
		{
			// The id is an encrypted UnsubscribeModel. It is decrypted with the request context's
			// key and checked by MailingService.Validate, which yields the send log entry it
			// refers to.
			var sendlog = this.MailingService.Validate(this.RequestContext.EncryptedKey().DecryptObject<UnsubscribeModel>(id));
			// Any id that does not resolve to an existing send log entry gives a not-found page,
			// so unsubscribing needs a genuine link.
			if (!sendlog.Exists()) throw new PageNotFoundException();
			this.MailingService.Unsubscribe(sendlog, null);
			return this.View("~/Mailing/Views/CmsMailing/Unsubscribe.cshtml");
		}

		/// <summary>
		/// Portal entry page and first tab of the Mailing tab group; its grid loads data through
		/// MailingOverview.
		/// </summary>
		[PortalNode(Name = "Mailing", Tabgroup = "Mailing", Order = 1, Hide = false, Icon = FancyButtonIcon.Mailing)]
		public IActionResult Mailing()
		{
			return this.View("~/Mailing/Views/CmsMailing/Mailing.cshtml");
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingOverview([FromBody] Models.MailingAutoloadModel pager)
		{
			// Paged overview rows from the detail service. Each row goes through FixGenerator
			// before it is sent.
			List<Models.MailingDetailsBasicModel> data=this.MailingDetailService.Overview(this.RequestContext, pager);
			foreach (Models.MailingDetailsBasicModel mailing in data)
			{
				mailing.FixGenerator();
			}
			// Domain id/name pairs go along as extra data so the client can show and filter by
			// domain.
			return this.Autoload(data, pager, new
			{
				Domain = this.RequestContext.DomainCache().Select(d => new KeyValueModel<uint>(d.Id, d.Name)).ToList()
			});
		}

		/// <summary>
		/// Builds the dropdown data for the mailing editor: an admin flag, the cached domains, the
		/// Bee templates available to this context, and the MailingTemplateGenerator enum as a
		/// key/value list that can mark entries disabled.
		/// </summary>
		protected object MailingDetailsFormData(CmsRequestContext requestContext)
		{
			return new
			{
				Admin = requestContext.IsAdmin(),
				Domain = requestContext.DomainCache().Select(d => new KeyValueModel<uint>(d.Id, d.Name)).ToList(),
				BeeTemplates = this.BeeService.Overview(requestContext).ToList(),
				MailingTemplateGenerator = typeof(MailingTemplateGenerator).AsKeyValueDisabledModel<string>()
			};
		}

		/// <summary>
		/// Starts a new mailing without touching the database; the posted model is ignored.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingNew([FromBody] Models.MailingDetailModel model)
		{
			var result = this.CreateResponse<Models.MailingDetailModel>();
			result.Succes = true;
			// Defaults: UTM source "newsletter", UTM medium "email", the Bee generator and the
			// current request's domain. Nothing is stored until MailingDetailsSave.
			result.Data = new Models.MailingDetailModel()
			{
				UtmSource = "newsletter",
        UtmMedium = "email",
        Generator=MailingTemplateGenerator.Bee,
        FkDomain=this.RequestContext.Domain.Id
			};
			result.FormData= this.MailingDetailsFormData(this.RequestContext);
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDetails([FromBody] Models.MailingDetailModel model)
		{
			// A missing body or missing Id is treated as a malformed request, not as an empty
			// result.
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();

			var result = this.CreateResponse<Models.MailingDetailModel>();
			result.Data = this.MailingDetailService.GetDetails(this.RequestContext, model.Id.Value);
			// An unknown id gives Succes false with no FormData. FormData and FixGenerator are
			// applied only to a mailing that was found.
			result.Succes = result.Data != null;
			if (result.Succes)
			{
				result.FormData = this.MailingDetailsFormData(this.RequestContext);
				result.Data.FixGenerator();
			}
			return this.Json(result);
		}

		/// <summary>
		/// Loads the Bee template that belongs to a mailing, for the Bee editor.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDetailsBeeTemplate([FromBody] Models.MailingDetailModel model)
		{
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var requestContext = this.RequestContext;
			var service = requestContext.GetService<BeeService>();
			var result = CreateResponse<MailingBeeTemplateModel>();
			var mailing = MailingDetailService.GetDetails(requestContext, model.Id.Value) ?? throw new Exception("Mailing template does not exist");
			// With no FkBeeTemplate the domain-wide template is used, read under the key
			// "bee_template_" plus the domain id (domain 3 gives "bee_template_3"), the same key
			// MailingDetailsBeeTemplateSaveAsDomainTemplate writes.
			result.Data = mailing.FkBeeTemplate == null
        ? new MailingBeeTemplateModel { Template = this.KeyValueStoreHelper.Get($"bee_template_{mailing.FkDomain}") }
        : service.GetDetails<MailingBeeTemplateModel>(requestContext, mailing.FkBeeTemplate.Value);
			// A dangling FkBeeTemplate gives no details, which the check below reports as unsuccessful.
			result.Data?.FkMailingTemplate = mailing.Id;
			result.Succes = result.Data != null;
			return this.Json(result);
		}

		/// <summary>
		/// Stores the posted template JSON as the default Bee template for the domain of the
		/// referenced mailing. No Bee template record is created or linked.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDetailsBeeTemplateSaveAsDomainTemplate([FromBody] MailingBeeTemplateModel model)
		{
			var requestContext = this.RequestContext;
			var service = requestContext.GetService<BeeService>();
			var result = CreateResponse();
      using (var helper = EntityHelper.Create())
      {
			  // FkMailingTemplate is read with .Value without a check, so a request without it
			  // throws before anything is written.
			  var mailing = MailingDetailService.GetDetails(helper, requestContext, model.FkMailingTemplate.Value)??throw new Exception("Mailing template does not exist");
			  // Writes under the same per-domain key that MailingDetailsBeeTemplate reads when a
			  // mailing has no template of its own.
			  this.KeyValueStoreHelper.Set(helper, $"bee_template_{mailing.FkDomain}", model.Template);
        result.Succes = true;
        return this.Json(result);
      }
    }

		/// <summary>
		/// Saves a Bee template for a mailing and, on the first save, links it to that mailing.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator, IgnoreModelErrors("Label")]
		public IActionResult MailingDetailsBeeTemplateSave([FromBody] MailingBeeTemplateModel model)
		{
			var requestContext = this.RequestContext;
			var service = requestContext.GetService<BeeService>();
			var result = this.CreateResponse<Models.MailingDetailModel>();
      // This check runs before the ModelState test, so FkMailingTemplate.Value below is only read
      // when it is set.
      if (model.FkMailingTemplate==null)
				this.ModelState.AddModelError(nameof(model.FkMailingTemplate), "Mailing template reference missing");
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				using (var helper = EntityHelper.Create())
				{
					// Saving the template and updating the mailing happen in one transaction, so
					// the two writes succeed or fail together.
					helper.Transaction();
          var mailing = this.MailingDetailService.GetDetails(helper, this.RequestContext, model.FkMailingTemplate.Value) ?? throw new Exception("Mailing template does not exist");
					var bee = service.SaveTemplate(helper, requestContext, model);
					// When SaveTemplate returns null, Commit is never called and the response
					// stays unsuccessful.
					if (bee != null)
          {
						// Only a mailing without a template gets the new template's id; a mailing
						// that already has one keeps its reference.
						if (mailing.FkBeeTemplate == null)
            {
              mailing.FkBeeTemplate = bee.Id;
              mailing = MailingDetailService.Save(helper, requestContext, mailing);
            }
						result.Data = mailing;
            result.Succes = result.Data != null;
						helper.Commit();
					}
				}
			}

			return this.Json(result);
		}

		/// <summary>
		/// Gives the SMTP profiles and mailing lists that can be chosen once a domain is picked in
		/// the mailing editor.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDomainOptions([FromBody] Models.MailingDetailModel model)
		{
			// Only FkDomain is required; any other field in the model is ignored.
			if (model?.FkDomain == null)
				throw new Exception("Domain not provided");

			var service = this.RequestContext.GetService<MailingService>();
			var mailingLists = service.CacheMailingLists;
			var result = this.CreateResponse();

			result.Succes = true;
			// SMTP options are labelled "AddressFrom (Hostname)". Mailing lists without a domain
			// are shared and appear for every domain, next to the lists of the chosen domain.
			result.FormData = new
			{
				SmtpProfiles = this.DomainHelper.GetSmtpProfiles(model.FkDomain).Select(s => new KeyValueModel<uint?>(s.Id, $"{s.AddressFrom} ({s.Hostname})")).ToList(),
				MailingLists = mailingLists.Where(m => m.FkDomain == null || m.FkDomain == model.FkDomain).ToList()
			};
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDetailsSave([FromBody] Models.MailingDetailModel model)
		{
			var result = this.CreateResponse<Models.MailingDetailModel>();
			// The view path is checked only for Bee mailings that give a non-empty View; an empty
			// View passes.
			if (model.Generator == MailingTemplateGenerator.Bee && !string.IsNullOrEmpty(model.View) && !this.GetRenderService().ValidateExistenceView(model.View))
			{
				this.ModelState.AddModelError(nameof(model.View), "View path not found");
			}
			if(!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// The service returns the saved model, and null counts as failure.
				result.Data = this.MailingDetailService.Save(this.RequestContext, model);
				result.Succes = result.Data != null;
			}
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingDetailsDelete([FromBody] Models.MailingDetailModel model)
		{
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var result = this.CreateResponse<Models.MailingDetailModel>();
			// Succes is exactly the boolean returned by the delete service.
			result.Succes = this.MailingDetailService.Delete(this.RequestContext, model);
			return this.Json(result);
		}

		/// <summary>
		/// Renders a mailing view as HTML for the editor's preview without sending anything.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingPreview([FromBody] Models.MailingDetailModel model)
		{
			var result = new VerboseResponseResult();

			// Unlike MailingDetailsSave, the view is checked here whatever the generator and even
			// when it is empty, because the preview always renders it.
			if (!this.GetRenderService().ValidateExistenceView(model.View))
			{
				this.ModelState.AddModelError(nameof(model.View), "View path not found");
			}
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// A stand-alone send log entry in memory serves as the view model, so the view
				// renders as it would for a real recipient.
				MailingSendlogEntity sendlog = new MailingSendlogEntity();
				// Placeholder recipient name; the salutation is derived from it with GetAanhef,
				// and Email stays null because the preview is never mailed.
				sendlog.Name = "bezoeker";
				sendlog.Aanhef = sendlog.Name.GetAanhef();
				sendlog.Email = null;
				sendlog.Origin = MailingRecipientOrigin.Manual;
				// Campaign values come from the posted mailing; content and term are left null.
				sendlog.Campagne = new GoogleAnalyticsCampagne()
				{
          UtmCampaign = model.UtmCampaign,
          UtmContent = null,
          UtmMedium = model.UtmMedium,
          UtmSource = model.UtmSource,
          UtmTerm = null
        };

				// we need a second context for rendering the html, otherwise everything is considered lazy

				using (var context = this.RequestContext.Stack.CreateLocalRequestContext())
				{
					// The rendered HTML is passed through CssInlineHelper, so the preview shows
					// the inlined-CSS form of the mail.
					result.Data = new CssInlineHelper().MoveCssInline(context.GetService<IViewRenderService>().RenderToString(model.View, sendlog));
          result.Succes = result.Data != null;
				}
			}

			return this.Json(result);
		}

		/// <summary>
		/// Hidden tab of the Mailing group, opened from the mailing pages rather than from the
		/// portal menu.
		/// </summary>
		[PortalNode(Name = "Lists", Tabgroup = "Mailing", Order = 2, Hide = true)]
		public IActionResult MailingList()
		{
			return this.View("~/Mailing/Views/CmsMailing/MailingList.cshtml");
		}

		[PortalNode(Name = "Members", Tabgroup = "Mailing", Order = 3, Hide = true)]
		public IActionResult MailingMembers()
		{
			return this.View(CmsMailingViews.MailingMembers);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListOverview([FromBody] Models.MailingAutoloadModel pager)
		{
			// Mailing lists grouped by domain, with domain id/name pairs as extra data as in
			// MailingOverview.
			return this.Autoload(this.MailingListHelper.OverviewByDomain(this.RequestContext, pager), pager, new
			{
				Domain = this.RequestContext.DomainCache().Select(d => new KeyValueModel<uint>(d.Id, d.Name)).ToList()
			});
		}

		/// <summary>
		/// Dropdown data for the mailing list editor: domains, SMTP profiles with their FkDomain so
		/// the client can filter them by the chosen domain, and address books.
		/// </summary>
		protected object MailingListDetailsFormData()
		{
			return new
			{
				Admin = this.RequestContext.IsAdmin(),
				Domain = this.RequestContext.GetService<EntityCollectionCache<DomainEntity>>().Collection.Select(m => new OptionModel<uint>() { Id = m.Id, Label = m.Name }).ToList(),
				DomainSmtp = this.RequestContext.GetService<EntityCollectionCache<DomainSmtpEntity>>().Collection.Where(m => m.FkDomain != null).Select(m => new DomainOptionModel() { Id = m.Id, Label = $"{m.AddressFrom} ({m.Hostname})", FkDomain = m.FkDomain.Value }).ToList(),
				AddressBooks = this.RequestContext.AuthorizationCache().OrderBy(a => a.Label)
					.Select(a => new KeyValueModel<uint>(a.Id, $"{a.Label} ({a.AuthorizationType ?? AuthorizationType.Adressbook})")).ToList(),
			};
		}
		/// <summary>
		/// Starts a new mailing list in the current domain without saving it.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListNew([FromBody] SessionRequestModel model)
		{
			var result = this.CreateResponse<Models.MailingListModel>();
			result.FormData = this.MailingListDetailsFormData();
			// Default paths hold a {0} placeholder for the id. The unsubscribe template matches
			// the route on Unsubscribe. The opt-in subject and body use {0}, {2} and {3}
			// placeholders and a [url=...] tag, filled by whatever code formats these texts.
			result.Data = new Models.MailingListModel()
			{
				FkDomain = this.RequestContext.Domain.Id,
				ConfirmPath = "~/CmsMailing/Confirm/{0}",
				UnsubscribeTemplate = "~/mailing/Unsubscribe/{0}",
				OptInMessageSubject = "Aanmelding nieuwsbrief {3}",
				OptInMessageBody = "Beste {0},\n\nU, of iemand anders, heeft u aangemeld voor de '{3}' nieuwsbrief. Uw aanmelding moet nog worden bevestigd. Open de onderstaande link om uw aanmelding te bevestigen. Door de aanvraag niet te bevestigen zal deze automatisch vervallen.\n\n[url={2}]Aanmelding bevestigen[/url]\n\nMet vriendelijke groet.",
			};
			result.Succes = true;
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListDetails([FromBody] Models.MailingListViewModel model)
		{
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();

			var result = this.CreateResponse<Models.MailingListModel>();
			// The list is looked up by id alone. A list that is not found gives Succes false
			// without FormData.
			result.Data = this.MailingListHelper.Details(model.Id.Value);
			result.Succes = result.Data != null;
			if (result.Succes)
			{
				result.FormData = this.MailingListDetailsFormData();
			}
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListSave([FromBody] Models.MailingListViewModel model)
		{
			var result = this.CreateResponse<Models.MailingListModel>();
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// The helper returns the saved list, and null counts as failure.
				result.Data = this.MailingListHelper.Save(this.RequestContext, model);
				result.Succes = result.Data != null;
			}
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListDelete([FromBody] Models.MailingListViewModel model)
		{
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var result = this.CreateResponse<Models.MailingListModel>();
			// Succes is exactly the boolean returned by the helper's delete.
			result.Succes = this.MailingListHelper.Delete(this.RequestContext, model);
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListApiOverview([FromBody] MailingListApiAutoloadModel pager)
		{
			// API tokens are listed per mailing list, so a pager without FkMailingList is
			// rejected.
			if (pager == null || !pager.FkMailingList.HasValue) throw new InvalidRequestException();

			var service = this.RequestContext.GetService<MailingListApiService>();
			return this.Autoload(
				service.OverviewTokens(this.RequestContext, pager)
			);
		}

		/// <summary>
		/// Lists the OAuth apps that can be granted API access to a mailing list; the request body
		/// carries only session data.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListApiOAuthApps([FromBody]SessionRequestModel model)
		{
			var result = this.CreateResponse();
			result.Succes = true;
			result.FormData = new
			{
				OAuthApps = this.MailingListApiService.GetOAuthApps()
			};
			return this.Json(result);
		}

		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingListApiOAuthAppsAdd([FromBody] Models.MailingListApiAddViewModel model)
		{
			var result = this.CreateResponse();
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// Succes is the boolean returned by AddApp; validation errors go back through
				// ModelState instead.
				result.Succes = this.MailingListApiService.AddApp(this.RequestContext, model);
			}
			return this.Json(result);
		}

		#region Import

		/// <summary>
		/// Form data for the import dialog: the mailing lists to import into and the MIME types the
		/// file picker should accept.
		/// </summary>
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult ImportFormData([FromBody]SessionRequestModel model)
		{
			var result = this.CreateResponse();
			var service = this.RequestContext.GetService<Mailing.MailingService>();
			// Two caches are used: the one without validation gives plain id/name pairs, the other
			// gives full list entries that include domain data.
			var mailingListsCache = service.CacheMailingListsNoValidation;
			var mailingLists = service.CacheMailingLists;
			result.Succes = true;
			result.FormData = new
			{
				MailingList = mailingListsCache.Select(m=>new KeyValueModel<uint>(m.Key,m.Value)),
				MailingListDomains = mailingLists.ToList(),
				MimeTypes= new List<string>{Application.MSExcel.Mimetype,Application.MSExcel2007.Mimetype}.AddNotNull(Application.MSExcel.Aliases).AddNotNull(Application.MSExcel2007.Aliases)
			};
			return this.Json(result);
		}

		/// <summary>
		/// First import step: stores the uploaded Excel file for ImportMailingFileConfirm to read.
		/// Unlike the AJAX actions, it has no session attributes and no request size limit.
		/// </summary>
		[DisableRequestSizeLimit]
		public IActionResult ImportUpload(List<IFormFile> FileUpload)
		{
			// With no files an empty response goes back at once, with Succes not set.
			if (FileUpload.IsEmpty())
				return this.Json(this.CreateResponse());
			using (var handler = EntityHelper.Create())
			{
				// Only the two Excel file types are allowed. maxWidth is passed as 250.
				var result = this.GetUploadResult(handler, FileUpload, maxWidth: 250, allowed: new List<FileType> { Application.MSExcel2007, Application.MSExcel }, url: this.Url);
				return this.Json(result);
			}
		}

		/// <summary>
		/// Second import step: imports the uploaded file and streams progress to the client as
		/// server-sent events.
		/// </summary>
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult ImportMailingFileConfirm(CancellationToken cancellation, [FromBody]ImportMailingFileModel model)
		{
			// Resolves the uploaded file reference to its stored temporary file; a missing
			// activity or a deleted file becomes a model error.
			var tmpFile = model.File.GetActivity(this.RequestContext);
			if (tmpFile == null || !tmpFile.TemporaryFile.Exists)
				ModelState.AddModelError(nameof(model.File), "Can't get file");
			// Validation errors go back as a normal JSON response. They must be handled before the
			// event stream starts, since after that only events can be sent.
			if (!ModelState.IsValid)
			{
				var badResult = this.CreateResponse();
				badResult.SetError(ModelState);
				return this.Json(badResult);
			}
			
			// The client must accept text/event-stream, and a plain request throws instead of
			// getting a JSON result.
			if (!this.HttpContext.Request.HasAcceptTypeEventStream())
				throw new Exception("SSE not supported");
			
			// The stream is keyed by a string that includes FkMailing. Exceptions inside the
			// callback go to the error handler below, which only logs them.
			return this.HandleWithSseMessages(cancellation, $"create-invoice-{model.FkMailing}", callback =>
			{
				// Each progress message from the import is sent as an InProgress event marked
				// successful.
				var writeMsg = new Action<string>(s =>
				{
					callback(new CmsClientTaskResult { State = CmsClientTaskState.InProgress.ToString(), Message = s, Succes = true });
				});

				// The import runs to completion inside this initializer, so the Completed event
				// holds its return value and is sent only after all progress events.
				var result = new CmsClientTaskResult
				{
					State = CmsClientTaskState.Completed.ToString(),
					Data = this.MailingService.Import(this.RequestContext, model, tmpFile.TemporaryFile, writeMsg),
					Succes = true
				};
				callback(result);
			}, ex =>
			{
				Logger.LogError(ex, ex.Message);
			});
		}
		#endregion

		/// <summary>
		/// Sends a test version of a mailing; the output string decides success.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingSaveAndSendTest([FromBody] Models.MailingDetailSendTestModel model)
		{
			var result = this.CreateResponse();
			// Because of the else-if, the Bee template check runs only when the view passes; a bad
			// view reports only the view error. The Bee check uses the key "FkTemplate".
			if (!string.IsNullOrEmpty(model.View) && !this.GetRenderService().ValidateExistenceView(model.View))
			{
				this.ModelState.AddModelError("View", "View path not found");
			}
			else if (model.FkBeeTemplate == null)
			{
				this.ModelState.AddModelError("FkTemplate", "The Bee template hasn't been created yet");
			}
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// Success means the send service returned a non-empty output string, which is also
				// returned as Data.Output.
				var output = this.SendMailingService.SendTestMailing(this.RequestContext, model);
				result.Data = new { Output = output };
				result.Succes = !string.IsNullOrEmpty(output);
			}
			return this.Json(result);
		}

		/// <summary>
		/// Hands a mailing to the send service for a real send. There is no ModelState check here;
		/// success again means a non-empty output string.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
		public IActionResult MailingSaveAndSend([FromBody] Models.MailingDetailModel model)
		{
			var result = this.CreateResponse();
			var output = this.SendMailingService.SendNewMailing(this.RequestContext, model);
			result.Data = new { Output = output };
			result.Succes = !string.IsNullOrEmpty(output);
			return this.Json(result);
		}
		/// <summary>
		/// Resumes sending an existing mailing message, identified by the required Id.
		/// </summary>
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MessageSendContinue([FromBody] Models.MailingMessageViewModel model)
		{
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var result = this.CreateResponse();
			var output = this.SendMailingService.SendContinueMailing(this.RequestContext, model);
			result.Data = new { Output = output };
			result.Succes = !string.IsNullOrEmpty(output);
			return this.Json(result);
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult GetMessageOverview([FromBody] MessageOverviewAutoloadModel model)
		{
			// Message overview rows come straight from the messages service and are paged by
			// Autoload.
			return this.Autoload(this.MailingListMessagesService.GetOverview(model), model);
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult GetMessageDetails([FromBody] Models.MailingMessageViewModel model)
		{
			// A missing body or Id is a malformed request. An unknown id gives Succes false.
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var result = this.CreateResponse<Models.MailingMessageModel>();
			result.Data = this.MailingListMessagesService.Details(model);
			result.Succes = result.Data != null;
			return this.Json(result);
		}

		/// <summary>
		/// Pager for the send log, filtered to one mailing message.
		/// </summary>
		public class MailingSendLogAutoloadModel : AutoloadModel
		{
			public uint? FkMailingMessage { get; set; }
		}
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingSendLog([FromBody] MailingSendLogAutoloadModel pager)
		{
			using (var handler = EntityHelper.Create())
			{
				var projector = EntityProjector<MailingSendLogModel>.CreateFromModel();
				// Send log rows for the given message, newest first; a null FkMailingMessage is
				// passed into the condition as it is.
				var query = new Query().SetTable(MailingSendlogFields.Table)
					.AddCondition(MailingSendlogFields.FkMailingMessage == pager.FkMailingMessage)
					.AddOrder(MailingSendlogFields.DateCreated, OrderByDirection.Descending);
				return this.Autoload(projector.Merge(handler, query), pager);
			}
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberOverview([FromBody] Models.MailingMemberAutoloadModel pager)
		{
			var data = this.MailingMemberHelper.Overview(this.RequestContext, pager);
			return this.Autoload(data, pager, new
			{
				Valid = pager?.FkMailingTemplate != null ? !this.SendMailingService.MailingTemplateHasInvalidMembers(pager.FkMailingTemplate.Value) : default(bool?)
			});
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberDetails([FromBody] Models.MailingMemberViewModel model)
		{
			// A missing body or Id is a malformed request. An unknown member gives Succes false.
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var result = this.CreateResponse<Models.MailingMemberModel>();
			result.Data = this.MailingMemberHelper.Details(model);
			result.Succes = result.Data != null;
			return this.Json(result);
		}

		/// <summary>
		/// Shows, for one member, the mailings they were sent.
		/// </summary>
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberLogOverview([FromBody] Common.MailingMemberLogAutoloadModel pager)
		{
			if (pager == null || !pager.FkMember.HasValue) throw new InvalidRequestException();
			using (var handler = EntityHelper.Create())
			{
				var projector = EntityProjector<Common.MailingMemberLogModel>.CreateFromModel();
				// Send log rows of the member joined with their mailing message and grouped by the
				// projector's fields, so each message appears as one row; newest first and paged.
				var query = new Query().SetTable(MailingSendlogFields.Table)
					.AddJoin(MailingSendlogFields.Relation.MailingMessage)
					.AddCondition(MailingSendlogFields.FkMailingMember == pager.FkMember)
					.AddGroupingAndFields(projector)
					.AddOrder(MailingSendlogFields.DateCreated, OrderByDirection.Descending)
					.UsePager(pager);

				return this.Autoload(projector.Merge(handler, query), pager);
			}
		}

		/// <summary>
		/// Sends the opt-in mail again for a member whose double opt-in is still pending.
		/// </summary>
		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberResendValidation([FromBody] Models.MailingMemberViewModel model)
		{
			var result = this.CreateResponse<Models.MailingMemberModel>();
			if (model == null || !model.Id.HasValue) throw new InvalidRequestException();
			var mailingMember = this.MailingMemberHelper.Details(model);
			// An unknown member is treated as a malformed request, not as an unsuccessful
			// response.
			if (mailingMember == null) throw new InvalidRequestException();
			// Only double opt-in members in Pending state qualify. Any other member gets an
			// unsuccessful response and nothing is sent.
			if (mailingMember.Validation == eMailinglistValidation.DoubleOpt && mailingMember.State == eMailingMemberStatus.Pending)
			{
				using (var handler = EntityHelper.Create())
				{
					var mailinglist = handler.FetchEntity<MailingListEntity>(MailingListFields.Id == mailingMember.FkMailinglist);
					if (!mailinglist.Exists()) throw new InvalidRequestException();
					// Re-adding the member to their list with the same name and email is what
					// starts the validation mail again. The details are re-read afterwards so the
					// response shows the updated member.
					if (this.MailingService.AddMember(this.RequestContext, handler, mailinglist, mailingMember.Name, mailingMember.Email))
					{
						result.Data = this.MailingMemberHelper.Details(model);
						result.Succes = result.Data != null;
					}
				}
			}
			return this.Json(result);
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberSave([FromBody] Models.MailingMemberViewModel model)
    {
			var result = this.CreateResponse<Models.MailingMemberModel>();
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				result.Data = this.MailingMemberHelper.Save(this.RequestContext, model);
				result.Succes = result.Data != null;
			}
			return this.Json(result);
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberDelete([FromBody] Models.MailingMemberViewModel model)
		{
			var result = this.CreateResponse<Models.MailingMemberModel>();

			if (model == null || !model.Id.HasValue)
				throw new InvalidRequestException();
			
			// The helper's return value becomes Data, and null counts as failure.
			result.Data = this.MailingMemberHelper.Delete(this.RequestContext, model);
			result.Succes = result.Data != null;
      
			return this.Json(result);
		}

		[AjaxRequest, SessionRequestValidator, SessionUpdate]
		public IActionResult MailingMemberUnsubscribe([FromBody] Models.MailingMemberViewModel model)
		{
			var result = this.CreateResponse<Models.MailingMemberModel>();
			if (!ModelState.IsValid)
				result.SetError(ModelState);
			else
			{
				// Unlike delete, this action needs no Id check here; it relies on ModelState and
				// on the helper's return value.
				result.Data = this.MailingMemberHelper.Unsubscribe(this.RequestContext, model);
				result.Succes = result.Data != null;
			}
			return this.Json(result);
		}

		#region Bee
		/// <summary>
		/// Loads one Bee template by id. Id is read with .Value, so a request without it throws.
		/// </summary>
		[AjaxRequest, SessionUpdate, SessionRequestValidator]
    public IActionResult BeeDetails([FromBody] BeeTemplateViewModel model)
    {
      var service = this.RequestContext.GetService<BeeService>();
      var result=this.CreateResponse();
	    result.Data = service.GetDetails(this.RequestContext, model.Id.Value);
      result.Succes =result.Data!=null;
      return this.Json(result);
    }
    /// <summary>
    /// Returns an empty BeeTemplateModel so the client can start a new template; nothing is stored.
    /// </summary>
    [AjaxRequest, SessionUpdate, SessionRequestValidator]
    public IActionResult BeeDefaultTemplate([FromBody] SessionRequestModel model)
    {
      var result = this.CreateResponse<BeeTemplateModel>();
      result.Succes = true;
      result.Data = new BeeTemplateModel();
      return this.Json(result);
    }

    /// <summary>
    /// Saves a stand-alone Bee template that is not linked to any mailing, unlike
    /// MailingDetailsBeeTemplateSave.
    /// </summary>
    [AjaxRequest, SessionUpdate, SessionRequestValidator]
    public IActionResult BeeTemplateSave([FromBody] BeeTemplateViewModel model)
    {
      var service = this.RequestContext.GetService<BeeService>();

      var result=this.CreateResponse<BeeTemplateModel>();
      if (!ModelState.IsValid)
        result.SetError(ModelState);
		  else
      {
        result.Data= service.SaveTemplate(this.RequestContext,model);
        result.Succes = result.Data != null;
      }

			
      return this.Json(result);
    }

    /// <summary>
    /// Returns what BeeService.Connect yields for the Bee editor; the request model is not read,
    /// and a null result counts as failure.
    /// </summary>
    [AjaxRequest, SessionUpdate, SessionRequestValidator]
    public IActionResult BeeToken([FromBody] BeeTokenRequest model)
    {
      var result=this.CreateResponse();
      var service = this.RequestContext.GetService<BeeService>();
      result.Data = service.Connect();
      result.Succes = result.Data!=null;
      return this.Json(result);
    }
		#endregion

	}
}
