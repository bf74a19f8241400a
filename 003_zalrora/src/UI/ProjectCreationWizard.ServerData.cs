using jalnenex.master;
using jalnenex.serverdb;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using AlriMex.Assistant.Contract;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using jalnenex.master.Enums;
using Task = System.Threading.Tasks.Task;

namespace zalrora.UI
{
    public partial class ProjectCreationWizard : Window, INotifyPropertyChanged
    {
#if REPEAT // repeat of the constructor in ProjectCreationWizard.xaml.cs
        /// <summary>
        /// Создает новый мастер создания проекта
        /// </summary>
        public ProjectCreationWizard()
        {
            // DataContext is set to the window itself, so bindings resolve against its own
            // properties, including the collections filled later by the asynchronous load.
            InitializeComponent();
            DataContext = this;

            // Инициализируем ViewSource
            TemplatesViewSource = (RadDomainDataSource)FindResource("TemplatesViewSource");
            // FindResource throws if a key is missing, so both resources must be declared in the
            // window's XAML before this constructor runs.
            DevicesViewSource = (RadDomainDataSource)FindResource("DevicesViewSource");

            // Инициализируем позиции панелей и анимации
            InitializeAnimations();

            // Загружаем данные из БД
            LoadDataFromDatabaseAsync().ConfigureAwait(false);

            // Подписываемся на событие загрузки окна
            this.Loaded += (s, e) =>
            {
                // Устанавливаем оптимальную высоту окна
                double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;

                // Рассчитываем высоту как 90% от доступной высоты экрана
                this.Height = Math.Min(Math.Max(screenHeight * 0.9, 500), screenHeight - 100);

                // Step visibility is set only after layout is loaded, once the window height has
                // been fixed.
                UpdateStepVisibility();
            };

            // Обработчики для кнопок управления окном
            Closing += Window_Closing;
        }

#endif

        /// <summary>
        /// Загружает данные шаблонов и устройств из базы данных
        /// </summary>
        private async Task ConnectCurrentServerAsync()
        {
            // Any exception, including a failed connection or query, is only traced. In that case
            // the view sources keep whatever source they had, and the window stays open.
            try
            {
                if (ServerConnected)
                {
                    // Открываем контекст БД
                    var currentServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetCurrentServer;
                    // The context is disposed when this block ends, so both queries must be
                    // awaited inside it. The projected objects hold copies of the values and do
                    // not depend on the context afterwards.
                    using var mdfContext = new ServerDataMdfContext(
                        ServerConnectionHelper.CreateServerConnectionOptions(
                            currentServer.ServerName,
                            currentServer.DatabaseName,
                            currentServer.AuthConnectionType == ConnectionTypeEnum.WindowsAuth,
                            currentServer.UserName,
                            currentServer.Password));

                    // Получаем примененные и ожидающие миграции
                    var appliedMigrations = mdfContext.Database.GetAppliedMigrations();
                    // Both migration lists are read synchronously and run database queries before
                    // the asynchronous loads start.
                    var pendingMigrations = mdfContext.Database.GetPendingMigrations();

                    // Загружаем шаблоны

                    var templates = await mdfContext.Templates
                        .AsNoTracking()
                        .OrderBy(t => t.TemplateName)
                        .Select(t => new Template
                        {
                            TemplateId = t.TemplateId,
                            TemplateName = t.TemplateName,
                        })
                        .ToListAsync();


                    // Загружаем устройства
                    var devices = await mdfContext.DeviceTables
                        .AsNoTracking()
                        .Select(d => new
                        {
                            d.DeviceId,
                            d.PartNo,
                            d.Description,
                            d.ManufacturerGuid,
                            ManufacturerName = d.Manufacturer != null ? d.Manufacturer.ManufacturerName : null,
                        })
                        .ToListAsync();

                    // Обновляем коллекции
                    TemplatesCollection = new ObservableCollection<Template>(templates);

                    // Sorting runs in memory after both queries finish, so the order is part
                    // number, then manufacturer name. A null manufacturer name sorts before any
                    // non-null name for the same part number.
                    DevicesCollection = new ObservableCollection<DeviceTable>(
                        devices.OrderBy(d => d.PartNo)
                            .ThenBy(d => d.ManufacturerName)
                            .Select(d => new DeviceTable()
                            {
                                DeviceId = d.DeviceId,
                                PartNo = d.PartNo,
                                Description = d.Description,
                                ManufacturerGuid = d.ManufacturerGuid,
                                Manufacturer = new Manufacturer
                                {
                                    ManufacturerName = d.ManufacturerName
                                },
                            })
                    );
                }
                else
                {
                    // Without a connection the collections are still created empty rather than
                    // left null, so the view sources below always get a non-null source.
                    TemplatesCollection = new ObservableCollection<Template>();
                    DevicesCollection = new ObservableCollection<DeviceTable>();
                }
                // Привязываем данные к ресурсам источников данных
                TemplatesViewSource.Source = TemplatesCollection;
                DevicesViewSource.Source = DevicesCollection;
            }
            catch (Exception ex)
            {
                // The whole exception, with its stack trace, goes to the trace listeners. Nothing
                // is shown to the user.
                Trace.TraceError($"Ошибка при загрузке данных из БД: {ex}");
            }
        }
    }
}
