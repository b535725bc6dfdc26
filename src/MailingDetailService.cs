/*
 * Loads, saves, soft-deletes and lists mailing templates, along with their mailing-list links and
 * file attachments. Each public operation has two overloads: one creates and disposes its own
 * EntityHelper, and the other runs on a caller's helper. Save writes the template row first, so it
 * has an Id. It then syncs the list links and the attachments against the submitted model and
 * reloads the result through GetDetails. Attachment files are stored on disk under the template
 * file's Id. A removed file is deleted only after the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.IO;
using QuaraNo.Orm;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Mailing;

public class MailingDetailService
{

    /// <summary>
    /// Cached map of every mailing list from Id to Label, fetched in label order; DateModified is
    /// declared as its dependency. ToDictionary throws if two rows share an Id.
    /// </summary>
    public CacheMethodOutput<Dictionary<uint, string>> MailingLists = new CacheMethodOutput<Dictionary<uint, string>>()
    {
        Dependencies = new List<iEntityField>() { MailingListFields.DateModified },
        MethodCall = () =>
            {
                using (var entityHelper = EntityHelper.Create())
                {
                    var result = entityHelper.FetchCollection<MailingListEntity>(new OrderByCollection(MailingListFields.Label, OrderByDirection.asc));
                    return result.ToDictionary(k => k.Id, v => v.Label);
                }
            }
    };

    /// <summary>
    /// Opens a helper only for this call; the overload below does the work.
    /// </summary>
    public Models.MailingDetailModel GetDetails(CmsRequestContext requestContext, uint fkMailingTemplate)
    {
        using (var helper = EntityHelper.Create())
        {
            return this.GetDetails(helper, requestContext, fkMailingTemplate);
        }
    }

    public Models.MailingDetailModel GetDetails(EntityHelper entityHelper, CmsRequestContext request, uint fkMailingTemplate)
    {
        // The left joins still return a row for a template with no lists or files. The projector
        // groups the joined rows into one model, and FirstOrDefault yields null when no template
        // has this Id.
        var projector = EntityProjector<Models.MailingDetailModel>.CreateFromModel();
        var query = new Query()
            .SetTable(MailingTemplateFields.Table)
            .AddJoin(MailingTemplateFields.Relations.MailingTemplateLists, JoinType.left)
            .AddJoin(MailingTemplateFields.Relations.MailingTemplateFiles, JoinType.left)
            .AddJoin(MailingTemplateListsFields.Relations.MailingList, JoinType.left)
            .AddCondition(MailingTemplateFields.Id == fkMailingTemplate)
            .AddGroupingAndFields(projector);

        return projector.Merge(entityHelper, query).FirstOrDefault();
    }

    public virtual bool Delete(CmsRequestContext requestContext, Models.MailingDetailModel model)
    {
        using (var helper = EntityHelper.Create())
        {
            return this.Delete(helper, requestContext, model);
        }
    }

    /// <summary>
    /// Soft delete: the row stays and only DateRemoved is stamped, which Overview then hides unless
    /// inactive templates are asked for.
    /// </summary>
    public virtual bool Delete(EntityHelper entityHelper, CmsRequestContext requestContext, Models.MailingDetailModel model)
    {
        // A transaction is opened only when the helper isn't already in one, so a caller's
        // transaction is left for that caller to commit.
        var transHelper = entityHelper.InTransaction == false ? entityHelper.Transaction() : null;
        // A null model or an unknown Id both end here with an exception; otherwise the method
        // returns true.
        var templateEntity = entityHelper.FetchEntity<MailingTemplateEntity>(MailingTemplateFields.Id == model?.Id) ?? throw new Exception("Mailing not found");

        templateEntity.DateRemoved = DateTime.Now;
        templateEntity.DateModified = DateTime.Now;
        templateEntity.Save(entityHelper);

        if (transHelper != null)
        {
            entityHelper.Commit();
        }

        return true;
    }

    public virtual Models.MailingDetailModel Save(CmsRequestContext requestContext, Models.MailingDetailModel model)
    {
        using (var helper = EntityHelper.Create())
        {
            return this.Save(helper, requestContext, model);
        }
    }

    /// <summary>
    /// Save the mailing detail model
    /// </summary>
    public virtual Models.MailingDetailModel Save(EntityHelper entityHelper, CmsRequestContext requestContext, Models.MailingDetailModel model)
    {
        var transHelper = entityHelper.InTransaction == false ? entityHelper.Transaction() : null;

        bool isDirty = false;
        // A missing template becomes a new entity, with DateCreated set only on creation.
        var templateEntity = entityHelper.FetchEntity<MailingTemplateEntity>(MailingTemplateFields.Id == model.Id) ?? new MailingTemplateEntity()
        {
            DateCreated = DateTime.Now
        };

        templateEntity.FkDomain = model.FkDomain;
        templateEntity.FkSmtpProfile = model.FkSmtpProfile;
        templateEntity.Subject = model.Subject.Max(MailingTemplateFields.Maxlength.Subject);
        templateEntity.Preheader = model.Preheader.Max(MailingTemplateFields.Maxlength.Preheader);
        templateEntity.FkTemplate = model.FkBeeTemplate;
        templateEntity.View = model.View.Max(MailingTemplateFields.Maxlength.View);
        templateEntity.UtmSource = model.UtmSource.Max(MailingTemplateFields.Maxlength.UtmSource);
        templateEntity.UtmMedium = model.UtmMedium.Max(MailingTemplateFields.Maxlength.UtmMedium);
        templateEntity.UtmCampaign = model.UtmCampaign.Max(MailingTemplateFields.Maxlength.UtmCampaign);
        templateEntity.UrlOnline = model.UrlOnline.Max(MailingTemplateFields.Maxlength.UrlOnline);
        templateEntity.IncludeDomainAccounts = model.IncludeDomainAccounts;
        templateEntity.CssInline = model.CssInline;
        templateEntity.Generator = model.Generator;

        // The first save stores field changes. It also gives a new template the Id that the sync
        // steps write into their child rows.
        if (templateEntity.IsDirty == true)
        {
            templateEntity.DateModified = DateTime.Now;
            templateEntity.Save(entityHelper);
            isDirty = true;
        }

        // Each sync returns true when it added or removed rows. For example, changing only the
        // list selection leaves the fields clean but still marks the template modified below.
        if (SyncMailingList(entityHelper, templateEntity, model.FkMailingLists) == true)
        {
            isDirty = true;
        }

        if (SyncAttachments(entityHelper, requestContext, templateEntity, model.Attachments) == true)
        {
            isDirty = true;
        }

        // Touches DateModified again, so a change in links or attachments alone also shows on the
        // template.
        if (isDirty == true)
        {
            templateEntity.DateModified = DateTime.Now;
            templateEntity.Save(entityHelper);
        }

        if (transHelper != null)
        {
            entityHelper.Commit();
        }

        // Reloads through the same helper, so a caller's open transaction shows its own changes.
        return this.GetDetails(entityHelper, requestContext, templateEntity.Id);
    }

    /// <summary>
    /// Generate the absolute path for the attachment
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public virtual string AttachmentPath(MailingTemplateFilesEntity entity)
    {
        // Files are named by entity Id, not by upload name; Id 42 maps to
        // PrivateStoragePath/Mailing/Attachments/42.
        return PathHelpers.Normalize(CmsApplicationInfo.Instance.PrivateStoragePath, "Mailing", "Attachments", entity.Id.ToString());
    }

    /// <summary>
    /// Synchronize/compare the mailing attachments
    /// </summary>
    protected virtual bool SyncAttachments(EntityHelper entityHelper, CmsRequestContext requestContext, MailingTemplateEntity templateEntity, List<Models.MailingDetailsAttachmentModel>? attachments)
    {
        // Counts inserts and deletes; the caller only needs to know whether the count is above
        // zero.
        int changes = 0;
        var existingFiles = entityHelper.FetchCollection<MailingTemplateFilesEntity>(MailingTemplateFilesFields.FkMailingTemplate == templateEntity.Id);
        var resultFiles = new List<MailingTemplateFilesEntity>();

        if (attachments.IsEmpty() == false)
        {
            foreach (var attachment in attachments)
            {
                // An attachment whose Id matches a stored file is kept as is. An attachment with
                // an unknown Id and no TempFileKey is skipped and so ends up deleted.
                var existingFile = attachment.Id != null ? existingFiles.FirstOrDefault(e => e.Id == attachment.Id) : null;
                if (existingFile != null)
                {
                    resultFiles.Add(existingFile);
                }
                else if (string.IsNullOrEmpty(attachment.TempFileKey) == false)
                {
                    // new one
                    var fileActivity = attachment.GetActivity(requestContext);
                    if (fileActivity != null)
                    {
                        var file = fileActivity.TemporaryFile;
                        // An upload whose temporary file is gone is skipped without error.
                        if (file != null && file.Exists == true)
                        {
                            existingFile = new MailingTemplateFilesEntity()
                            {
                                FkMailingTemplate = templateEntity.Id,
                                Filename = fileActivity.Filename.NormalizeResponse(MailingTemplateFilesFields.Filename),
                                FkMimetype = fileActivity.GetFkMimetype(requestContext, entityHelper)
                            };

                            // Saved before storing, because AttachmentPath needs the Id the save
                            // assigns.
                            existingFile.Save(entityHelper);

                            this.StoreEntityFile(existingFile, file);

                            resultFiles.Add(existingFile);
                            changes++;
                        }
                    }
                }
            }
        }

        // what's left in the existingFiles, will be deleted
        foreach (var deleteFile in existingFiles.Except(resultFiles))
        {
            entityHelper.Delete(deleteFile);
            // The file on disk is removed only once the commit succeeds, so a rolled-back delete
            // still finds its file.
            entityHelper.OnCommitSuccesfull += () => this.DeleteEntityFile(deleteFile);
            changes++;
        }

        return changes > 0; 
    }

    /// <summary>
    /// Store an (temp) file to attachment folder
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="tempFile"></param>
    private void StoreEntityFile(MailingTemplateFilesEntity entity, FileInfo tempFile)
    {
        // Overwrites any file already at the path.
        var outputPath = this.AttachmentPath(entity);
        // DirectoryExists makes a missing folder; one that can't be made throws.
        if (PathHelpers.DirectoryExists(Path.GetDirectoryName(outputPath)) == false)
        {
            throw new Exception("Can't create path " + Path.GetDirectoryName(outputPath));
        }

        tempFile.CopyTo(outputPath, true);
    }

    /// <summary>
    /// Errors are swallowed, so a file already missing does not disturb the other commit handlers.
    /// </summary>
    private void DeleteEntityFile(MailingTemplateFilesEntity entity)
    {
        try
        {
            System.IO.File.Delete(this.AttachmentPath(entity));
        } catch { }
    }

    /// <summary>
    /// Synchronize/compare the mailing list
    /// </summary>
    /// <param name="entityHelper"></param>
    /// <param name="template"></param>
    /// <param name="fkMailingLists"></param>
    protected virtual bool SyncMailingList(EntityHelper entityHelper, MailingTemplateEntity template, List<uint>? fkMailingLists)
    {
        int changes = 0;
        // Existing link rows are matched by FkMailing; links the model no longer lists are removed
        // below.
        var existingLabels = entityHelper.FetchCollection<MailingTemplateListsEntity>(MailingTemplateListsFields.FkMailingTemplate == template.Id);
        var resultLabels = new List<MailingTemplateListsEntity>();

        if (fkMailingLists.IsEmpty() == false)
        {
            foreach (var mailingList in fkMailingLists)
            {
                // For example, with stored links to lists 3 and 5 and input [5, 7], link 5 is
                // reused, link 7 is created, and link 3 is deleted.
                var label = existingLabels.FirstOrDefault(e => e.FkMailing == mailingList);
                if (label == null)
                {
                    label = new MailingTemplateListsEntity()
                    {
                        FkMailing = mailingList,
                        FkMailingTemplate = template.Id
                    };
                }

                // A reused link is only saved when it has changed; a new one counts as a change.
                if (label.IsDirty == true)
                {
                    label.Save(entityHelper);
                    changes++;
                }

                resultLabels.Add(label);
            }
        }

        // what's left in the existingLabels, will be deleted
        foreach (var existingLabel in existingLabels)
        {
            if (resultLabels.Contains(existingLabel) == false)
            {
                entityHelper.Delete(existingLabel);

                changes++;
            }
        }

        return changes > 0;
    }

    /// <summary>
    /// Returns templates newest first, with paging and filters taken from pager when it is given.
    /// </summary>
    public virtual List<Models.MailingDetailsBasicModel> Overview(CmsRequestContext requestContext, Models.MailingAutoloadModel? pager)
    {
        bool isAdmin =requestContext.IsAdmin();

        using (var helper = EntityHelper.Create())
        {
            var projector = EntityProjector<Models.MailingDetailsBasicModel>.CreateFromModel();
            var query = new Query()
                .SetTable(MailingTemplateFields.Table)
                .AddJoin(MailingTemplateFields.Relations.Domain, JoinType.left)
                .AddOrder(MailingTemplateFields.DateCreated, OrderByDirection.desc)
                .AddGroupingAndFields(projector)
                .UsePager(pager);


            // Soft-deleted templates are hidden unless the filter asks for inactive ones.
            if (pager?.Filter?.Inactive != true)
            {
                query.AddCondition(MailingTemplateFields.DateRemoved == null);
            }

            var fkDomain = pager?.Filter?.FkDomain;
            // Non-admins only ever see their own domain, and their FkDomain filter is ignored.
            // Admins see all domains unless they filter on one.
            if (isAdmin == false)
            {
                query.AddCondition(MailingTemplateFields.FkDomain == requestContext.Domain.Id);
            }
            else if (fkDomain != null)
            {
                query.AddCondition(MailingTemplateFields.FkDomain == fkDomain);
            }

            return projector.Merge(helper, query);
        }
    }
}
