using System;
using QuaraNo.Common.Localization;
namespace QuaraNo.Cms.Mailing.Resources
{

    /// <summary>
    /// Display-name attribute that looks labels up in the mailing translation class.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class TranslateAttribute : CommonDisplayNameAttribute
    {
        public TranslateAttribute()
        : base()
        {
            // Points at the public key class in QuaraNo.Cms.Mailing, not the generated Resources
            // class.
            this.ResourceType = typeof(QuaraNo.Cms.Mailing.Translate);
        }

        public TranslateAttribute
        (string Name) : this() { this.Name = Name; }
    }

}
