/*
 * Runs the plugin's admin settings page, where each action reads the active store scope, works
 * through the plugin's services and then redirects back to the GET Configure page or returns JSON.
 * Every POST below is named "Configure" and posts to the same URL. FormValueRequired picks the
 * handler by which submit button's name is in the form. Outcomes are reported through admin
 * notifications that appear after the redirect. The exceptions are ManualRunTask and TestSidebar,
 * which answer with a JSON object of success and message.
 */
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Factories;
using MelveVo.Plugin.Misc.Gorgias.Logger;
using MelveVo.Plugin.Misc.Gorgias.Models;
using MelveVo.Plugin.Misc.Gorgias.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.Gorgias.Controllers;

public partial class GorgiasSettingsController : BaseAdminController
{
	private readonly ZENDATRALogger _zendatraLogger;
	private readonly GorgiasModelFactory _modelFactory;
	private readonly IDateTimeHelper _dateTimeHelper;
	private readonly IGorgiasLogService _logService;
	private readonly IGorgiasService _gorgiasService;
	private readonly IGorgiasSidebarService _sidebarService;
	private readonly IStoreService _storeService;
	private readonly ILocalizationService _localizationService;
	private readonly INopFileProvider _fileProvider;
	private readonly INotificationService _notificationService;
	private readonly ISettingService _settingService;
	private readonly IStaticCacheManager _staticCacheManager;
	private readonly IStoreContext _storeContext;
	/// <summary>
	/// Refreshes registration after a save and renews the trial, and its error list becomes error
	/// notifications in ExtendTrial.
	/// </summary>
	private readonly TestDataPlugin _testDataPlugin;

	public GorgiasSettingsController(
		ZENDATRALogger zendatraLogger,
		GorgiasModelFactory modelFactory,
		IDateTimeHelper dateTimeHelper,
		IGorgiasLogService logService,
		IGorgiasService gorgiasService,
		IGorgiasSidebarService sidebarService,
		ILocalizationService localizationService,
		INopFileProvider fileProvider,
		INotificationService notificationService,
		ISettingService settingService,
		IStaticCacheManager staticCacheManager,
		IStoreContext storeContext,
		IStoreService storeService,
		TestDataPlugin testDataPlugin)
	{
		_zendatraLogger = zendatraLogger;
		_modelFactory = modelFactory;
		_dateTimeHelper = dateTimeHelper;
		_logService = logService;
		_gorgiasService = gorgiasService;
		_sidebarService = sidebarService;
		_localizationService = localizationService;
		_fileProvider = fileProvider;
		_notificationService = notificationService;
		_settingService = settingService;
		_staticCacheManager = staticCacheManager;
		_storeContext = storeContext;
		_storeService = storeService;
		_testDataPlugin = testDataPlugin;
	}

	/// <summary>
	/// Ends a POST with a redirect to the GET page, so a browser reload does not send the form
	/// again.
	/// </summary>
	private IActionResult RedirectToConfigure()
	{
		return RedirectToAction(nameof(Configure));
	}

	/// <summary>
	/// Returns the enum member only when the integer is a declared value, otherwise the fallback.
	/// For example, 5 on an enum whose values are 0 and 1 gives defaultValue. An undeclared
	/// combination of flag values also gives the fallback.
	/// </summary>
	private static T ParseEnum<T>(int value, T defaultValue) where T : struct, Enum
	{
		return Enum.IsDefined(typeof(T), value) ? (T)Enum.ToObject(typeof(T), value) : defaultValue;
	}

	/// <summary>
	/// Splits on CR or LF, so "\r\n" leaves empty pieces that RemoveEmptyEntries drops. Each entry
	/// is trimmed and given a leading slash, and case-insensitive duplicates keep their first
	/// spelling. For example, " about\r\n/About\n\ncontact" becomes "/about" and "/contact" joined
	/// by Environment.NewLine. Null yields an empty string.
	/// </summary>
	private static string NormalizeHiddenPages(string value)
	{
		return string.Join(Environment.NewLine, (value ?? string.Empty)
			.Split(new[] { '\r', '\n' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Select(page => page.StartsWith('/') ? page : "/" + page)
			.Distinct(StringComparer.InvariantCultureIgnoreCase));
	}

	#region Configure

	/// <summary>
	/// The store scope is 0 when settings are edited for all stores, and the model is built for
	/// that scope before the licence check runs.
	/// </summary>
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> Configure()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

		var model = await PrepareConfigurationModelAsync(storeScope);
		await CheckLicenceAsync();

		return View(GorgiasDefaults.GetViewPath(GorgiasDefaults.ViewPaths.Configure), model);
	}

	[HttpPost]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> Configure(ConfigurationModel model)
	{
		// On invalid input the GET action renders the view directly instead of redirecting, so the
		// ModelState errors are still there for the view to show.
		if (!ModelState.IsValid)
		{
			return await Configure();
		}

		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

		// The boolean from SaveAsync decides whether a connection test runs automatically. It runs
		// after the saved notification, so both messages appear on the next page.
		var newCredentials = await SaveAsync(storeScope, model);

		await _testDataPlugin.RefreshRegisterAsync();
		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Settings.SavedSuccessfully"));

		if (newCredentials)
		{
			await TestConnectionAsync(storeScope);
		}

		return RedirectToConfigure();
	}

	/// <summary>
	/// Chosen over the plain Configure POST when the form carries a field named testconnection.
	/// </summary>
	[HttpPost, ActionName("Configure")]
	[FormValueRequired("testconnection")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> TestConnection(ConfigurationModel model)
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

		// Saves unconditionally first, so the test uses the values just typed rather than stored
		// ones.
		await SaveAsync(storeScope, model);
		await TestConnectionAsync(storeScope);

		return RedirectToConfigure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("disconnect")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> Disconnect()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

		// The service's message is shown only on failure, and success uses the localized text
		// instead.
		var (success, message) = await _gorgiasService.DisconnectAsync(storeScope);

		if (!success)
		{
			_notificationService.ErrorNotification(message);
			return RedirectToConfigure();
		}

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Settings.DisconnectSuccess"));
		return RedirectToConfigure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("regeneratesidebartoken")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> RegenerateSidebarToken()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		// The actions flag picks which of the two tokens is regenerated, here the sidebar one.
		await RegenerateTokenAsync(storeScope, actions: false);
		return RedirectToConfigure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("regenerateactionstoken")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> RegenerateActionsToken()
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
		await RegenerateTokenAsync(storeScope, actions: true);
		return RedirectToConfigure();
	}

	[HttpPost, ActionName("Configure")]
	[FormValueRequired("createingorgias")]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> CreateInGorgias(ConfigurationModel model)
	{
		var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

		// Saves first, so creation in Gorgias uses the current form values. A null or empty error
		// string counts as success, and the two ids fill placeholders {0} and {1}.
		await SaveAsync(storeScope, model);

		var (integrationId, widgetId, error) = await _gorgiasService.CreateInGorgiasAsync(storeScope);

		if (string.IsNullOrEmpty(error))
		{
			_notificationService.SuccessNotification(
				string.Format(await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Settings.CreateInGorgias.Success"), integrationId, widgetId));
		}
		else
		{
			_notificationService.ErrorNotification(
				string.Format(await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Settings.CreateInGorgias.Failed"), error));
		}

		return RedirectToConfigure();
	}

	[HttpPost]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> ManualRunTask()
	{
		try
		{
			// The result carries counters, a busy flag and an error list, and this action turns
			// them into one text message.
			var runResult = await _gorgiasService.SyncCustomersAsync(null, true);

			string message;

			// Busy with nothing processed means another run holds the job, so only the
			// already-running text is sent. Busy with, say, Processed 3 gives the summary with
			// that notice appended.
			if (runResult.IsBusy && runResult.Processed == 0)
			{
				message = await _localizationService.GetResourceAsync("EvmeVia.Gorgias.ManualRunTask.AlreadyRunning");
			}
			else
			{
				message = string.Format(
					await _localizationService.GetResourceAsync("EvmeVia.Gorgias.ManualRunTask.Summary"),
					runResult.Processed,
					runResult.Succeeded,
					runResult.Unchanged,
					runResult.Failed,
					runResult.Skipped);

				if (runResult.IsBusy)
				{
					message += " " + await _localizationService.GetResourceAsync("EvmeVia.Gorgias.ManualRunTask.AlreadyRunning");
				}
			}

			// Any error message makes success false, even if other customers synced. A thrown
			// exception is caught below and reported the same way.
			if (runResult.Errors.Any())
			{
				message += " " + string.Join(" ", runResult.Errors);
			}

			return Json(new
			{
				success = !runResult.Errors.Any(),
				message
			});
		}
		catch (Exception ex)
		{
			return Json(new
			{
				success = false,
				message = "Sync failed: " + ex.Message
			});
		}
	}

	[HttpPost]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> TestSidebar(string email)
	{
		try
		{
			var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
			// Scope 0 falls back to the first store returned by GetAllStoresAsync, and a null
			// store is reported as no active store.
			var store = storeScope > 0
				? await _storeService.GetStoreByIdAsync(storeScope)
				: (await _storeService.GetAllStoresAsync()).FirstOrDefault();

			if (store == null)
			{
				return Json(new
				{
					success = false,
					message = await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Sidebar.NoActiveStore")
				});
			}

			var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(store.Id);
			// Settings are loaded before the email check. An email that normalizes to null or
			// empty stops here with the missing-email message.
			var normalizedEmail = GorgiasSidebarService.NormalizeEmail(email);

			if (string.IsNullOrEmpty(normalizedEmail))
			{
				return Json(new
				{
					success = false,
					message = await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Sidebar.MissingEmailInput")
				});
			}

			// The stopwatch measures only BuildAsync, not serialization or formatting.
			var stopwatch = System.Diagnostics.Stopwatch.StartNew();
			var response = await _sidebarService.BuildAsync(store, settings, normalizedEmail);
			stopwatch.Stop();

			// Serializes and parses back to JSON only to indent it. The 200 in the message is a
			// literal, not a status read from any response.
			var formattedJson = JToken.Parse(GorgiasSidebarService.Serialize(response)).ToString(Formatting.Indented);
			var statusMessage = string.Format(
				await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Sidebar.ExecutedMessage"),
				200,
				stopwatch.ElapsedMilliseconds);

			return Json(new
			{
				success = true,
				message = statusMessage,
				json = formattedJson
			});
		}
		catch (Exception ex)
		{
			return Json(new
			{
				success = false,
				message = "Request failed: " + ex.Message
			});
		}
	}

	[HttpPost]
	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> RestoreDefaultResources()
	{
		try
		{
			// Reinstalls the default locale strings. A failure becomes an error notification, and
			// either way the page redirects.
			await InstallLocaleResources.InstallAsync();
			_notificationService.SuccessNotification(
				await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Settings.RestoreDefaultResources.Success"));
		}
		catch (Exception ex)
		{
			await _notificationService.ErrorNotificationAsync(ex);
		}

		return RedirectToConfigure();
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public IActionResult ClearLogFile()
	{
		// Runs on a plain request with no confirmation step, then returns to the settings page.
		_zendatraLogger.ClearLogFile();
		return RedirectToConfigure();
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> GetLogFile()
	{
		// Null bytes mean no log to send, so the user is redirected without a message. The
		// download name comes from the logger's file path.
		var logFileBytes = await _zendatraLogger.ReadAllBytesAsync();
		if (logFileBytes is not null)
			return File(logFileBytes, "text/plain", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
		return RedirectToConfigure();
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
	public async Task<IActionResult> ExtendTrial()
	{
		// A false result with no recorded errors shows no notification at all.
		if (await _testDataPlugin.RenewTrialPeriodAsync())
		{
			_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("EvmeVia.Gorgias.Extend.Success"));
		}
		else if (_testDataPlugin.HasErrors())
		{
			foreach (var error in _testDataPlugin.GetErrors())
				_notificationService.ErrorNotification(error);
		}

		return RedirectToConfigure();
	}
	#endregion
}
