using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CircuitTools.Initialization;
using SytaRa.Services;
using NewsWindowFactory = CircuitTools.Initialization.NewsWindowFactory;

namespace CircuitTools.Initialization
{
    /// <summary>The places the news is asked for from.</summary>
    public static class NewsWindow
    {
        public enum EP
        {
            /// <summary>The news command, on the plug-in's own application data.</summary>
            InitJalnenexAppData,
        }
    }
}

namespace CircuitTools.Helpers
{
    /// <summary>What asking for the news came to.</summary>
    internal sealed class NewsFetcherResult
    {
        internal enum Outcomes
        {
            Shown,
            NothingNew,
            AlreadyDisplayed,
            ServerNotFound,
        }

        internal NewsFetcherResult(Outcomes outcome) => Outcome = outcome;

        internal Outcomes Outcome { get; }
    }

    /// <summary>
    /// The news on demand, through the news service that the start also uses. The guard file
    /// records that the news was shown; until atnews_reset deletes it, asking again without force
    /// answers AlreadyDisplayed.
    /// </summary>
    internal static class NewsFetcher
    {
        internal static string GuardPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATAI", "news_shown.json");

        internal static NewsFetcherResult FetchAndShow(NewsWindow.EP entryPoint, bool force)
        {
            if (!force && File.Exists(GuardPath))
                return new NewsFetcherResult(NewsFetcherResult.Outcomes.AlreadyDisplayed);

            var newsService = SytaRa.DependencyInjection.ServiceLocator.GetService<IFireCADNewsService>();
            if (newsService == null)
                return new NewsFetcherResult(NewsFetcherResult.Outcomes.ServerNotFound);

            // The service is asked off the UI thread, so waiting for it here cannot dead-lock.
            var unread = Task.Run(() => newsService.GetUnreadNewsAsync()).GetAwaiter().GetResult();
            if (unread == null || !unread.Any())
                return new NewsFetcherResult(NewsFetcherResult.Outcomes.NothingNew);

            newsService.SetNewsWindowFactory(NewsWindowFactory.CreateNewsWindow);
            newsService.SetStackingResetDelegate(NewsWindowFactory.ResetStackingPosition);
            _ = newsService.ShowNewsNotificationsAsync();

            Directory.CreateDirectory(Path.GetDirectoryName(GuardPath)!);
            File.WriteAllText(GuardPath, "{\"entryPoint\":\"" + entryPoint + "\",\"shownUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            return new NewsFetcherResult(NewsFetcherResult.Outcomes.Shown);
        }
    }
}
