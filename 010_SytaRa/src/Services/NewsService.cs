/*
 * Declares the news notification contract. Callers register a window factory and a stacking-reset
 * callback, then fetch unread items, mark items shown, and display up to a limit.
 */
using SytaRa.AsyncTasks.DTOs;
using SytaRa.RegistrySettings;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace SytaRa.Services;

/// <summary>
/// Invoked for each displayed item with its position and a callback to run when its window closes.
/// </summary>
public delegate void NewsWindowFactory(NewsItemDto newsItem, int index, Action onClosed);

public delegate void NewsWindowStackingReset();

public interface IFireCADNewsService
{
    void SetNewsWindowFactory(NewsWindowFactory factory);

    void SetStackingResetDelegate(NewsWindowStackingReset resetDelegate);

    Task<IEnumerable<NewsItemDto>> GetUnreadNewsAsync();

    Task MarkAsShownAsync(string newsId);

    Task ShowNewsNotificationsAsync(int maxNotifications = 3);
}
