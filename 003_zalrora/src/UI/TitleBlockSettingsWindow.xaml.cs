/*
 * Edits a copy of title block settings, filling each property with the matching value from the
 * first project record in the working database. Properties with no matching field or an empty
 * value are dropped, and the rest are bound by position to five item panels. Confirming needs at
 * least one property marked for the next page, and callers read the result from Settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Helpers;
using zalrora.Settings;
using AlriMex.Infrastructure.Database;

namespace zalrora.UI;

public partial class TitleBlockSettingsWindow : Window
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private TitleBlockSettings _settings;

    /// <summary>
    /// The copy must exist before values are filled and pruned, and pruning must finish before the
    /// panels are bound.
    /// </summary>
    public TitleBlockSettingsWindow(TitleBlockSettings settings)
    {
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;

        Settings = settings.DeepCopy();

        // This is the parameterless overload, called directly; the handler registered above is the
        // two-argument one.
        OnSourceInitialized();
        DataContext = this;
        LoadProjectData();
    }

    public TitleBlockSettings Settings
    {
        get => _settings;
        private set => _settings = value;
    }

    private void OnSourceInitialized()
    {
#pragma warning disable EPC15
        try
        {
            // 直接使用工作数据模型，绕过业务逻辑层
            var connectionOptions = WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName);
            using var workingDbModel = new WorkingDbModel(connectionOptions);
            // With no project record, nothing is filled or removed.
            var projectInfo = workingDbModel.ProjectInfos.FirstOrDefault();
            if (projectInfo != null)
            {
                var projectInfoType = projectInfo.GetType();
                var propertiesToRemove = new List<TitleBlockProperty>();

                foreach (var property in Settings.AvailableProperties)
                {
                    // A name with no matching public property, or a value that is null or
                    // whitespace such as "  ", queues the property for removal.
                    var propInfo = projectInfoType.GetProperty(property.PropertyName);
                    if (propInfo != null)
                    {
                        var value = propInfo.GetValue(projectInfo);
                        if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                        {
                            property.CurrentValue = value.ToString();
                        }
                        else
                        {
                            propertiesToRemove.Add(property);
                        }
                    }
                    else
                    {
                        propertiesToRemove.Add(property);
                    }
                }

                // Removing after the loop avoids changing the collection while it is being
                // enumerated.
                foreach (var property in propertiesToRemove)
                {
                    Settings.AvailableProperties.Remove(property);
                }
            }
        }
        catch (Exception)
        {
            // On any failure nothing is removed; every property gets the same fixed text instead.
            foreach (var item in Settings.AvailableProperties)
            {
                item.CurrentValue = ar.ys(-2141080122);
            }
        }
#pragma warning restore EPC15
    }

    private void LoadProjectData()
    {
        // 按位置分组显示
        var distinctProperties = Settings.AvailableProperties
         .GroupBy(p => p.PropertyName)
         .Select(g => g.First())
         .ToList();
        var availableProperties = distinctProperties.GroupBy(p => p.Position);

        foreach (var group in availableProperties)
        {
            var items = group.ToList();
            var position = group.Key;
            // A Position matching none of the five values is not shown, and a panel with no group
            // keeps its earlier ItemsSource.
            if (position == ar.ys(-2141186730))
            {
                TopLeftItems.ItemsSource = items;
            }
            else if (position == ar.ys(-2141150109))
            {
                TopRightItems.ItemsSource = items;
            }
            else if (position == ar.ys(-2141150226))
            {
                BottomLeftItems.ItemsSource = items;
            }
            else if (position == ar.ys(-2141150571))
            {
                BottomRightItems.ItemsSource = items;
            }
            else if (position == ar.ys(-2141151087))
            {
                CenterItems.ItemsSource = items;
            }
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // If no property is marked, a warning appears and the window stays open.
        var anyPage = Settings.AvailableProperties.Any(p => p.IsToNextPage);
        if (!anyPage)
        {
            WindowHelper.ShowMessageBox(ar.ys(-2141080065), ar.ys(-2141080154), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is valid only while the left button is down.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        WindowHelper.DisableMinimize(this);
    }
}
