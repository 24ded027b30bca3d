using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Components;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.Gorgias
{
    /// <summary>
    /// Gorgias plugin.
    /// </summary>
    public class GorgiasPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Fields
        private readonly ISettingService _settingService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IWebHelper _webHelper;
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        private readonly WidgetSettings _widgetSettings;
        #endregion
        #region Ctor
        public GorgiasPlugin(ISettingService settingService,
            IScheduleTaskService scheduleTaskService,
            IWebHelper webHelper,
            IRepository<GenericAttribute> genericAttributeRepository,
            WidgetSettings widgetSettings)
        {
            _settingService = settingService;
            _scheduleTaskService = scheduleTaskService;
            _webHelper = webHelper;
            _genericAttributeRepository = genericAttributeRepository;
            _widgetSettings = widgetSettings;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Gets a configuration page URL.
        /// </summary>
        /// <returns>url to configuration page</returns>
        public override string GetConfigurationPageUrl()
        {
            //usually this line of code constructs the URL to the default configure page for your plugin.
            return $"{_webHelper.GetStoreLocation()}{GorgiasDefaults.ConfigurationPath}";
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered.
        /// </summary>
        /// <returns>Widget zones.</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            return Task.FromResult<IList<string>>(new List<string>
            {
                PublicWidgetZones.BodyEndHtmlTagBefore,
                PublicWidgetZones.OrderDetailsPageBottom,
                AdminWidgetZones.CustomerDetailsBlock,
                AdminWidgetZones.OrderDetailsBlock
            });
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store and on the admin customer and order pages ("GorgiasViewComponent").
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone.</param>
        /// <returns>View component type.</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            ArgumentNullException.ThrowIfNull(widgetZone);
            return typeof(GorgiasViewComponent);
        }

        /// <summary>
        /// Whether the widget is hidden from the widget list.
        /// </summary>
        public bool HideInWidgetList => true;
        /// <summary>
        /// Install plugin.
        /// </summary>
        public override async Task InstallAsync()
        {
            #region Install resources

            await Logger.InstallLocaleResources.InstallAsync();

            #endregion

            #region Install settings

            var settings = new GorgiasSettings
            {
                Enabled = true,
                // set default values for credentials and account info
                Subdomain = string.Empty,
                ApiUsername = string.Empty,
                ApiKey = string.Empty,
                AccountName = string.Empty,
                AccountDomain = string.Empty,
                ConnectionTestedOnUtc = null,

                SidebarEnabled = true,
                SidebarToken = GorgiasDefaults.GenerateToken(),
                SidebarOrdersCount = 5,
                SidebarIncludeItems = true,
                SidebarIncludeShipments = true,
                SidebarIncludeAddresses = true,
                SidebarIncludeReturnRequests = true,
                SidebarIncludeCustomerNotes = false,
                SidebarSearchAllStores = false,
                SidebarCacheSeconds = 60,

                GorgiasIntegrationId = 0L,
                GorgiasWidgetId = 0L,
                
                // one-click actions defaults. Kill-switch is off; power-user
                // toggles default on so an admin who flips the master switch gets a sensible
                // baseline. Action token is generated once and reused.
                ActionsEnabled = false,
                ActionsToken = GorgiasDefaults.GenerateToken(),
                AllowCancelOrder = true,
                AllowRefund = true,
                AllowPartialRefund = true,
                AllowOfflineRefund = false,
                AllowResendOrderConfirmation = true,
                AllowAddOrderNote = true,
                ActionsNotifyCustomerOnCancel = true,
                ActionsPostInternalNote = true,

                // customer sync defaults. Master kill-switch off; admin
                // flips it on once credentials/subdomain are set.
                CustomerSyncEnabled = false,
                SyncGuests = false,
                SyncOnRegistration = true,
                SyncOnCustomerUpdate = true,
                SyncOnOrderEvents = true,
                SyncCustomerData = true,
                ExternalIdPrefix = GorgiasDefaults.DefaultExternalIdPrefix,
                SyncBatchSize = 50,
                MaxSyncAttempts = 5,

                // chat snippet defaults. Off by default; admin pastes
                // the App ID (or full snippet) once they have it from Gorgias.
                ChatEnabled = false,
                ChatAppId = string.Empty,
                ChatInstallSnippet = string.Empty,
                ChatIdentifyCustomer = true,
                ChatHiddenPages = GorgiasDefaults.DefaultChatHiddenPages,
                ChatRequireCookieConsent = false,

                // ordering-by-question defaults. Off by default.
                OrderQuestionEnabled = false,
                OrderQuestionTags = GorgiasDefaults.DefaultOrderQuestionTags,
                OrderQuestionSubjectTemplate = GorgiasDefaults.DefaultOrderQuestionSubjectTemplate,
                OrderQuestionMinutesBetweenTickets = 10,

                // telemetry defaults. RetentionDays drives the
                // housekeeping pass; set to 0 to disable cleanup.
                LogMode = IntegrationLogMode.All,
                LogRetentionDays = 30,

                SerialNumber = string.Empty,
                showDebugInfo = false,
                // current settings version
                Version = 100
            };
            await _settingService.SaveSettingAsync(settings);

            // activate the widget
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            // Customer sync queue task, runs every 10 minutes.
            var existingTask = await _scheduleTaskService.GetTaskByTypeAsync(GorgiasDefaults.TaskType);
            if (existingTask is null)
            {
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = GorgiasDefaults.TaskName,
                    Seconds = 600,
                    Type = GorgiasDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });
            }

            await base.InstallAsync();
            #endregion
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            #region Uninstall resources

            await Logger.InstallLocaleResources.UnInstallAsync();
            #endregion

            #region Uninstall widget, component and scheduled task
            // scheduled task
            var existingTask = await _scheduleTaskService.GetTaskByTypeAsync(GorgiasDefaults.TaskType);
            if (existingTask is not null)
                await _scheduleTaskService.DeleteTaskAsync(existingTask);
            
            // widget system name
            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }
            #endregion

            #region Uninstall settings and data

            // delete settings
            await _settingService.DeleteSettingAsync<GorgiasSettings>();
            await _genericAttributeRepository.DeleteAsync(p => p.Key.StartsWith("Gorgias.Token."));
            await base.UninstallAsync();
            #endregion
        }

        /// <summary>
        /// Update plugin
        /// </summary>
        /// <param name="currentVersion">Current version of the plugin</param>
        /// <param name="targetVersion">Target version of the plugin</param>
        /// <returns></returns>
        public override async Task UpdateAsync(string? currentVersion, string? targetVersion)
        {
            #region Update locale resources and settings

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = await settingService.LoadSettingAsync<GorgiasSettings>();
            var needsUpgrade = (settings?.Version ?? 0) < 100;
            await Logger.InstallLocaleResources.UpdateAsync(needsUpgrade);

            if (needsUpgrade)
            {
                // upgrade design version of plugin
                settings!.Version = 100;
                await settingService.SaveSettingAsync(settings, x => x.Version);

                // clear settings cache
                await settingService.ClearCacheAsync();
            }


            #endregion

            await base.UpdateAsync(currentVersion, targetVersion);
        }
        #endregion
    }
}
