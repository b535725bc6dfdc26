// Stand-in for the CMS common library's localized display name (QuaraNo.Common.Localization).
using System;
using System.ComponentModel;
using System.Resources;

namespace QuaraNo.Common.Localization
{
    // DisplayName is the resource Name read from "<ResourceType's namespace>.Resources.<ResourceType's name>" in ResourceType's assembly.
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class CommonDisplayNameAttribute : DisplayNameAttribute
    {
        public Type ResourceType { get; set; }

        public string Name { get; set; }

        public override string DisplayName
        {
            get
            {
                if (ResourceType == null || string.IsNullOrEmpty(Name))
                {
                    return base.DisplayName;
                }

                var resources = new ResourceManager(ResourceType.Namespace + ".Resources." + ResourceType.Name, ResourceType.Assembly);
                return resources.GetString(Name) ?? Name;
            }
        }
    }
}
