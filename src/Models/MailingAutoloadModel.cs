/*
 * Carries a mailing autoload request whose nested filter holds an optional inactive flag and a
 * list of domain ids.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Cms.Mailing.Entities;
using QuaraNo.Common.Autoload;

namespace QuaraNo.Cms.Mailing.Models
{
    public class MailingAutoloadModel : AutoloadModel<MailingAutoloadModel.FilterModel>
    {




        public class FilterModel
        {

            public Boolean? Inactive { get; set; }

            public List<uint> FkDomain { get; set; }

        }

    }
}
