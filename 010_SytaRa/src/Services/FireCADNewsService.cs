using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using SytaRa.AsyncTasks.DTOs;
using SytaRa.Configuration;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace SytaRa.Services;

/// <summary>
/// Service pre správu FireCAD správ a notifikácií
/// Inštanciu získavajte cez dependency injection
/// </summary>
public class FireCADNewsService : IFireCADNewsService
{
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _storageFilePath; // Full path to JSON file in AppData
    private readonly JsonSerializerOptions _jsonOptions;

    // Delegate for showing news windows without circular dependency
    private NewsWindowFactory? _newsWindowFactory;

    // Delegate for resetting window stacking positions when Close All is clicked
    private NewsWindowStackingReset? _stackingResetDelegate;

    /// <summary>
    /// Konštruktor s dependency injection
    /// </summary>
    public FireCADNewsService(
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;

        var appDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "FireCAD");
        // CreateDirectory does nothing if the folder already exists, so this is safe on every
        // start.
        System.IO.Directory.CreateDirectory(appDataPath);
        _storageFilePath = System.IO.Path.Combine(appDataPath, "SytaRa.json");

        // Case-insensitive names let camelCase JSON from the service bind to the PascalCase DTO
        // properties. Indenting only affects the saved read-status file.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }

    /// <summary>
    /// Set the factory delegate for creating and showing news windows
    /// This avoids circular dependency between Infrastructure and UI layers
    /// </summary>
    public void SetNewsWindowFactory(NewsWindowFactory factory)
    {
        _newsWindowFactory = factory;
        Log.Information("News window factory set");
    }

    /// <summary>
    /// Set the delegate to reset window stacking positions when Close All is clicked
    /// This avoids circular dependency between Infrastructure and UI layers
    /// </summary>
    public void SetStackingResetDelegate(NewsWindowStackingReset resetDelegate)
    {
        _stackingResetDelegate = resetDelegate;
        Log.Information("Stacking reset delegate set");
    }

    /// <summary>
    /// Získa zoznam nových správ, ktoré nebolia zobrazené
    /// </summary>
    public async System.Threading.Tasks.Task<IEnumerable<NewsItemDto>> GetUnreadNewsAsync()
    {
        try
        {
            // Step 1: Fetch from API
            var apiNews = await GetFromApiAsync();

            // Step 2: Get read status
            var readStatus = await GetReadStatusAsync();

            var now = DateTime.UtcNow;
            var todayDate = now.Date; // Pure date without time component

            // Step 3 & 4: Combine and filter for unread news
            // Strategy: Show news every time app opens but enforce:
            // - Display duration (news disappears after X seconds)
            // - Max 1 notification per day (AddedToCad)
            var unreadNews = apiNews
                .Where(news =>
                {
                    // Check if news was already read
                    if (readStatus.TryGetValue(news.Id, out DateTime lastReadTime))
                    {
                        // Allow re-showing if it's a new day (daily notification limit)
                        bool isNewDay = lastReadTime.Date < todayDate;

                        // The day check compares UTC calendar dates, not 24-hour spans. An item
                        // read at 23:50 UTC shows again ten minutes later, after UTC midnight. One
                        // read at 00:10 UTC waits almost a full day.
                        if (!isNewDay)
                        {
                            // Already shown today, skip it
                            Log.Debug("News {NewsId} already shown today (last read: {LastRead}), skipping",
                                      news.Id, lastReadTime);
                            return false;
                        }
                        else
                        {
                            // New day - news hasn't been read today yet, show it
                            Log.Debug("News {NewsId} not read today (last read: {LastRead}), will show",
                                      news.Id, lastReadTime);
                        }
                    }

                    return true;
                })
                .OrderByDescending(n => n.Priority) // Sort by priority: Critical first
                .ThenByDescending(n => n.PublishedDate) // Then by date: Newest first
                .ToList();

            return unreadNews;
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error getting unread news");
            // Callers always get a sequence, never an exception. On failure that sequence is
            // empty.
            return System.Linq.Enumerable.Empty<NewsItemDto>();
        }
    }

    /// <summary>
    /// Označí správu ako zobrazenú
    /// </summary>
    public async System.Threading.Tasks.Task MarkAsShownAsync(string newsId)
    {
        try
        {
            // This reloads the file and writes it back, and the latest call wins. Two callbacks
            // running at once may each save a copy that lacks the other's ID.
            var readStatus = await GetReadStatusAsync();
            // A repeated ID just moves its timestamp to now. This pushes its next showing to the
            // next UTC day.
            readStatus[newsId] = DateTime.UtcNow;
            await SaveReadStatusAsync(readStatus);

            Log.Debug("News marked as shown: {NewsId} at {Time}", newsId, DateTime.UtcNow);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error marking news {NewsId} as shown", newsId);
        }
    }

    /// <summary>
    /// Zobrazí notifikácie pre nové správy
    /// </summary>
    /// <param name="maxNotifications">Maximálny počet notifikácií (default 3)</param>
    public async System.Threading.Tasks.Task ShowNewsNotificationsAsync(int maxNotifications = 3)
    {
        try
        {
            Log.Information("ShowNewsNotificationsAsync called (max: {MaxNotifications})", maxNotifications);
            var unreadNews = await GetUnreadNewsAsync();
            // Take runs after the priority and date ordering, so the most urgent items win the
            // limited slots. A maxNotifications of 0 or less shows nothing.
            var newsToShow = unreadNews.Take(maxNotifications).ToList();

            if (!newsToShow.Any())
            {
                Log.Information("No unread news to show");
                return;
            }

            Log.Information("Showing {Count} news notifications: {Titles}",
                newsToShow.Count,
                string.Join(", ", newsToShow.Select(n => n.Title)));

            // Reset window stacking positions at the start of each batch
            // This ensures each batch of notifications fans out from the top-right corner
            _stackingResetDelegate?.Invoke();

            // Show each news item with a delay between them
            for (int i = 0; i < newsToShow.Count; i++)
            {
                var news = newsToShow[i];
                Log.Debug("Preparing to show news {Index}: {Title}", i, news.Title);
                // The loop index becomes the stagger in seconds. The first window gets 0, the
                // second 1, the third 2. The method returns without waiting for the windows.
                ShowNewsWithDelay(news, i);
            }

            Log.Information("ShowNewsNotificationsAsync completed");
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error showing news notifications");
        }
    }

    private void ShowNewsWithDelay(NewsItemDto news, int delaySeconds)
    {
        try
        {
            // Check if factory is set
            if (_newsWindowFactory == null)
            {
                // With no factory set, nothing is shown and nothing is marked, so these items stay
                // unread.
                Log.Warning("News window factory not set, cannot show news {NewsTitle}", news.Title);
                return;
            }

            Log.Debug("Executing news window factory with {Delay}s stagger for: {Title}",
                      delaySeconds, news.Title);

            // Use the factory delegate to create and show news window
            // This avoids circular dependency and works regardless of IDE
            _newsWindowFactory.Invoke(news, delaySeconds, async () =>
            {
                // Callback when "Mark as Read" or auto-hide is clicked
                Log.Debug("News {NewsId} marked as read", news.Id);
                // An item is recorded as shown only through this callback. If its window never
                // calls back, the item stays eligible on the next run.
                await MarkAsShownAsync(news.Id);
            });

            Log.Information("News window factory executed successfully (stagger: {Delay}s): {Title}",
                          delaySeconds, news.Title);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error showing news window for {NewsTitle}: {Message}", news.Title, ex.Message);
        }
    }

    private async System.Threading.Tasks.Task<List<NewsItemDto>> GetFromApiAsync()
    {
        // Získaj API URL z konfigurácie
        var apiUrl = AlriMexApiSettings.ApiUrl;
        var newsEndpoint = $"{apiUrl}/v1/news/active";

        try
        {
            // Vytvor HTTP klient z factory
            var httpClient = _httpClientFactory.CreateClient();
            // Timeouts, DNS failures and refused connections all throw and land in the catch,
            // which returns the fallback notice. Startup therefore waits at most about five
            // seconds.
            httpClient.Timeout = TimeSpan.FromSeconds(5);

            var response = await httpClient.GetAsync(newsEndpoint);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var news = JsonSerializer.Deserialize<List<NewsItemDto>>(json, _jsonOptions);
                // An empty body of "null" gives an empty list, not the fallback. The fallback is
                // used only on HTTP errors or exceptions.
                return news ?? new List<NewsItemDto>();
            }
            else
            {
                Log.Warning("Failed to get news from API: {StatusCode}", response.StatusCode);
                // Návrat fallback správy pri HTTP chybe
                return GetFallbackNews();
            }
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Error fetching news from API endpoint: {Endpoint}", newsEndpoint);
            // Návrat fallback správy pri akejkoľvek chybe (API nedostupné, timeout, atď.)
            return GetFallbackNews();
        }
    }

    /// <summary>
    /// Vráti fallback správy ktoré sa zobrazujú vždy, aj keď API nie je dostupné
    /// </summary>
    private List<NewsItemDto> GetFallbackNews()
    {
        return new System.Collections.Generic.List<NewsItemDto>
        {
            new NewsItemDto
            {
                // This fixed ID lets the offline notice be tracked in the read-status file like
                // any API item, so it too appears at most once per UTC day.
                Id = "fallback-contact",
                Title = "Potrebujete pomôc?",
                Message = "Volajte 0900 000 000, píšte alebo sa pripojte cez AnyDesk - pomôžeme vám od rána do večera.",
                ActionUrl = "https://support.example/kontakt/",
                ActionButtonText = "Kontaktovať",
                PublishedDate = DateTime.UtcNow,
                Priority = 1, // Urgent - zelená farba
                Category = "Podpora",
                DisplayDurationSeconds = 0 // Zobraz vždy, neschovávaj sa nikdy
            }
        };
    }

    private async System.Threading.Tasks.Task<Dictionary<string, DateTime>> GetReadStatusAsync()
    {
        try
        {
            if (System.IO.File.Exists(_storageFilePath))
            {
                var json = await System.IO.File.ReadAllTextAsync(_storageFilePath);

                // Try to parse as new format (Dictionary<string, DateTime>)
                try
                {
                    // If the file holds a JSON array from the old format, deserializing it as a
                    // dictionary throws, and the catch below tries the migration instead. A
                    // literal null gives null here and falls through to an empty dictionary.
                    var data = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(json, _jsonOptions);
                    if (data != null)
                    {
                        return data;
                    }
                }
                catch (System.Exception)
                {
                    // Old format was List<string> without timestamps
                    // Try to migrate old data
                    try
                    {
                        var oldList = JsonSerializer.Deserialize<List<string>>(json, _jsonOptions);
                        if (oldList != null)
                        {
                            Log.Information("Migrating {Count} old news IDs to new format (all marked as read yesterday)",
                                          oldList.Count);
                            // Migrate old IDs - mark them as read yesterday so they show today
                            var migratedData = oldList.ToDictionary(id => id, _ => DateTime.UtcNow.AddDays(-1));
                            await SaveReadStatusAsync(migratedData);
                            return migratedData;
                        }
                    }
                    catch
                    {
                        // Migration failed, will create new dictionary
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error loading news read status");
        }

        // A missing or unreadable file yields an empty map, which makes every fetched item count
        // as unread.
        return new Dictionary<string, DateTime>();
    }

    private async System.Threading.Tasks.Task SaveReadStatusAsync(Dictionary<string, DateTime> readNewsWithTimestamp)
    {
        try
        {
            // Save to SytaRa.json in AppData
            // readNewsWithTimestamp is Dictionary<string, DateTime> mapping NewsId -> LastReadTime
            var json = JsonSerializer.Serialize(readNewsWithTimestamp, _jsonOptions);
            // The whole file is replaced on each save. It holds only the ID-to-UTC-timestamp map.
            await System.IO.File.WriteAllTextAsync(_storageFilePath, json);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error saving news read status");
        }
    }
}
