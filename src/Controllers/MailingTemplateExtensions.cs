/*
 * Sets Generator to Bee on a model that has no Generator but has FkBeeTemplate; a Generator that
 * is already set is left as it is. The same instance is returned, so calls can be chained.
 */
using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Cms.Mailing.Models;

namespace QuaraNo.Cms.Mailing.Controllers
{

    public static class MailingTemplateExtensions
    {
       
        public static T FixGenerator<T>(this T mailingTemplateModel) where T : MailingDetailsBasicModel
        {
            if (!mailingTemplateModel.Generator.HasValue)
            {
                if (mailingTemplateModel.FkBeeTemplate.HasValue)
                {
                    mailingTemplateModel.Generator = MailingTemplateGenerator.Bee;
                }
            }

            return mailingTemplateModel;
        }
    }

   
}
