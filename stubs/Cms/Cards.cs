// Stand-in for the CMS framework's portal cards and scheduler (QuaraNo.Cms.Portal.Cards, QuaraNo.Cms.Threading).
using System;
using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Cms.Portal.Cards
{
    public enum CardsDefinitionRelates
    {
        PerDomain
    }

    /// <summary>
    /// Declares how a card source's cards are tracked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CartDefinitionAttribute : Attribute
    {
        public CardsDefinitionRelates Related { get; set; }
    }

    public class CardHelper
    {
        public void AddCard<T>(uint fkRef, string title, string text, string url)
        {
            throw new NotImplementedException("issue 10");
        }

        public void DeleteExistingOpenNotifications<T>(EntityHelper entityHelper, uint fkRef)
        {
            throw new NotImplementedException("issue 10");
        }
    }

    public static class CardServiceCollectionExtensions
    {
        public static IServiceCollection UseCardHelper(this IServiceCollection services)
        {
            services.AddSingleton<CardHelper>();
            return services;
        }
    }
}

namespace QuaraNo.Cms.Threading
{
    /// <summary>
    /// Base of a job the portal's scheduler runs.
    /// </summary>
    public abstract class CmsSchedularInstance
    {
    }
}
