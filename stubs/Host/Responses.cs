// Stand-in for the CMS framework's JSON answer and paging models (QuaraNo.Cms.Models, QuaraNo.Cms, QuaraNo.Common.Autoload).
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using QuaraNo.Orm;

namespace QuaraNo.Cms.Models
{
    public class VerboseResponseResult<T>
    {
        public bool Succes { get; set; }

        public T Data { get; set; }

        public object FormData { get; set; }

        /// <summary>Model errors by field name, set by SetError.</summary>
        public Dictionary<string, List<string>> Errors { get; set; }

        public void SetError(ModelStateDictionary modelState)
        {
            this.Succes = false;
            this.Errors = modelState.Where(e => e.Value.Errors.Count > 0)
                .ToDictionary(e => e.Key, e => e.Value.Errors.Select(m => m.ErrorMessage).ToList());
        }
    }

    public class VerboseResponseResult : VerboseResponseResult<object>
    {
    }

    public class SessionRequestModel
    {
    }
}

namespace QuaraNo.Cms
{
    public class AutoloadModel : iPagerModel
    {
        public int? Page { get; set; }

        public int? PageSize { get; set; }

        public int? Total { get; set; }
    }
}

namespace QuaraNo.Common.Autoload
{
    public class AutoloadModel<TFilter> : QuaraNo.Cms.AutoloadModel where TFilter : new()
    {
        public TFilter Filter { get; set; } = new TFilter();
    }
}
