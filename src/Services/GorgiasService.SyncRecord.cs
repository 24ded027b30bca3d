/*
 * Pushes one queued customer record to Gorgias and stores the outcome on that record.
 * SyncRecordAsync loads the customer and skips it if it is missing, deleted or has no email, or if
 * it is an unregistered customer while guests are not synced. It builds the request and the
 * optional data payload, then hashes them with the subdomain so that an unchanged, already linked
 * customer is marked synced without any remote call. Otherwise it finds the remote customer by
 * stored id, by email search or by creating it, following merge redirects, and then sends a field
 * and channel update and a separate data update. Response details build up across these calls;
 * failures go through FailSyncAsync, and success resets the retry state and saves the record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Api;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
	/// <summary>
	/// Provides services for synchronizing data between the application and the Gorgias system.
	/// </summary>
	/// <remarks>This service is responsible for managing synchronization operations, including queuing sync
	/// tasks, processing individual or batch sync records, and ensuring that only one sync operation runs per store at a
	/// time. It interacts with various application services to resolve related data, such as languages, timezones, and
	/// customer information, and communicates with the external Gorgias API to perform remote synchronization. All sync
	/// activities, including errors and results, are logged for monitoring and diagnostics. Thread safety is ensured
	/// through the use of a dictionary of semaphores, preventing concurrent sync runs for the same store.</remarks>
	public partial class GorgiasService : IGorgiasService
	{
		#region Process

		/// <summary>
		/// The record is changed in place and saved through _customerSyncService on the synced
		/// paths, while skip and fail paths hand it to SkipSyncAsync or FailSyncAsync. force turns
		/// off only the unchanged-hash shortcut; every other check still runs.
		/// </summary>
		protected virtual async Task<GorgiasSyncResult> SyncRecordAsync(GorgiasCustomerSync record, GorgiasSettings settings, Store store, GorgiasConnection connection, bool force)
		{
			var customer = await _customerService.GetCustomerByIdAsync(record.CustomerId);
			// A null result and a soft-deleted customer are both treated as not found, so nothing
			// is sent for either.
			if (customer == null || customer.Deleted)
				return await SkipSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Skip.CustomerNotFound");

			if (string.IsNullOrWhiteSpace(customer.Email))
				return await SkipSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Skip.NoEmail");

			// The registration flag drives the guest skip and is also passed to
			// GetCustomerRequestAsync, so it can shape the request.
			var isRegistered = await _customerService.IsRegisteredAsync(customer);
			if (!isRegistered && !settings.SyncGuests)
				return await SkipSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Skip.Guest");

			(var request, var data) = await GetCustomerRequestAsync(customer, settings, store, isRegistered);
			// The subdomain is part of the hashed payload. Identical customer data sent to a
			// different Gorgias account therefore gives a different hash, and the shortcut below
			// cannot fire.
			var payloadHash = GorgiasHttpClient.GetHash(JsonConvert.SerializeObject(new
			{
				request,
				data,
				connection.Subdomain
			}, GorgiasHttpClient.SerializerSettings));
			// The shortcut needs all three conditions: the call is not forced, the record is
			// already linked to a remote id, and the hash matches ignoring case. A record that was
			// never linked always goes through the full sync, even with an equal hash.
			if (!force && record.GorgiasCustomerId != null && string.Equals(record.PayloadHash, payloadHash, StringComparison.OrdinalIgnoreCase))
			{
				// Clearing the attempts, error and next-attempt time resets a record that failed
				// earlier, because its content turned out to be unchanged.
				record.Status = GorgiasSyncStatus.Synced;
				record.Attempts = 0;
				record.LastError = null;
				record.NextAttemptOnUtc = null;
				await _customerSyncService.UpdateAsync(record);

				return new GorgiasSyncResult
				{
					Success = true,
					Unchanged = true,
					GorgiasCustomerId = record.GorgiasCustomerId
				};
			}

			// Collects the formatted responses of intermediate calls, so that the final fail or
			// success log shows the whole exchange.
			var details = new StringBuilder();
			GorgiasCustomer gorgiasCustomer = null;
			// Set only when this run created the remote customer. It skips the update block below
			// and picks the wording of the success log.
			var created = false;

			if (record.GorgiasCustomerId != null)
			{
				var response = await _gorgiasHttpClient.GetCustomerAsync(connection, record.GorgiasCustomerId.Value);
				if (response.IsMerged)
				{
					// When the stored id reports a merge, the target id is parsed from Location.
					// If parsing yields null, the merge response is kept and falls through to the
					// checks below, which end in the fail branch unless it also reports success or
					// not-found.
					var mergedId = GorgiasHttpClient.ParseCustomerId(response.Location);
					if (mergedId != null)
					{
						details.AppendLine(response.FormatDetails()).AppendLine();

						// The record takes the merged id before the refetch, so the success path
						// later saves the surviving id.
						record.GorgiasCustomerId = mergedId.Value;
						response = await _gorgiasHttpClient.GetCustomerAsync(connection, mergedId.Value);
					}
				}
				if (response.IsSuccess && response.Data?.Id > 0)
				{
					gorgiasCustomer = response.Data;
				}
				else if (response.IsNotFound)
				{
					// Not found clears the stored id, so the email search below runs. The cleared
					// id is saved only through the success or fail path.
					details.AppendLine(response.FormatDetails()).AppendLine();

					record.GorgiasCustomerId = null;
				}
				else
				{
					return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.FetchCustomer", details.ToString(), response);
				}
			}

			if (gorgiasCustomer == null)
			{
				// Searches by email. A result whose external id matches the request wins over one
				// that only matches by trimmed email, with both comparisons ignoring case.
				var response = await _gorgiasHttpClient.FindCustomersByEmailAsync(connection, request.Email);
				if (!response.IsSuccess)
					return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.FindCustomer", response.FormatDetails(), response);

				gorgiasCustomer = response.Data.FirstOrDefault(current => string.Equals(current.ExternalId, request.ExternalId, StringComparison.InvariantCultureIgnoreCase))
					?? response.Data.FirstOrDefault(current => string.Equals(current.Email?.Trim(), request.Email?.Trim(), StringComparison.InvariantCultureIgnoreCase));
			}

			if (gorgiasCustomer == null)
			{
				var response = await _gorgiasHttpClient.CreateCustomerAsync(connection, request);
				// On a validation error with more than one channel, creation is retried with only
				// the email channels. For example, an email plus a phone channel is retried as
				// email alone, and the first error is kept in details.
				if (!response.IsSuccess && response.IsValidationError && request.Channels.Count > 1)
				{
					details.AppendLine(response.FormatDetails()).AppendLine();

					request.Channels = request.Channels.Where(channel => channel.Type == "email").ToList();
					response = await _gorgiasHttpClient.CreateCustomerAsync(connection, request);
				}
				details.AppendLine(response.FormatDetails()).AppendLine();
				
				if (response.IsSuccess && response.Data?.Id > 0)
				{
					gorgiasCustomer = response.Data;

					created = true;
				}
				else if (response.IsSuccess || response.IsConflict)
				{
					var findResponse = await _gorgiasHttpClient.FindCustomersByEmailAsync(connection, request.Email);
					if (!findResponse.IsSuccess)
						return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.FindCustomer", findResponse.FormatDetails(), findResponse);

					gorgiasCustomer = findResponse.Data.FirstOrDefault(current => string.Equals(current.ExternalId, request.ExternalId, StringComparison.InvariantCultureIgnoreCase))
						?? findResponse.Data.FirstOrDefault(current => string.Equals(current.Email?.Trim(), request.Email?.Trim(), StringComparison.InvariantCultureIgnoreCase));

					// Creation did not give a usable id and the search found no match either, so
					// the sync fails under the conflict key.
					if (gorgiasCustomer == null)
						return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Skip.CustomerConflict", details.ToString(), true);
				}
				else
				{
					return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.CreateCustomer", details.ToString(), response);
				}
			}

			var prefix = settings.ExternalIdPrefix?.Trim() ?? string.Empty;
			// True only for a customer that was found rather than created, whose non-empty
			// external id differs from ours but starts with the configured prefix. With prefix
			// "shop", remote "shop-12" and request "shop-7", it is true. An empty prefix always
			// gives false.
			var sharedEmailCustomer = !created
				&& !string.IsNullOrWhiteSpace(gorgiasCustomer.ExternalId)
				&& !string.Equals(gorgiasCustomer.ExternalId, request.ExternalId, StringComparison.InvariantCultureIgnoreCase)
				&& !string.IsNullOrEmpty(prefix)
				&& gorgiasCustomer.ExternalId.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);

			if (sharedEmailCustomer)
				await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerSync, GorgiasLogLevel.Warning,
					$"Customer {customer.Id} is mapped to an existing Gorgias customer {gorgiasCustomer.Id} with external ID {gorgiasCustomer.ExternalId} because the email is shared with another customer."
					+ $" This can happen when multiple stores are integrated with the same Gorgias account and shared email addresses are enabled.", customerId: customer.Id);
			
			if (!created)
			{
				// A customer found by search may have null channels. Fetching the full customer
				// makes the channel comparison below work against the real list.
				if (gorgiasCustomer.Channels == null)
				{
					var response = await _gorgiasHttpClient.GetCustomerAsync(connection, gorgiasCustomer.Id);
					if (response.IsSuccess && response.Data?.Id > 0)
					{
						gorgiasCustomer = response.Data;
					}
					else
					{
						return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.FetchCustomer", response.FormatDetails(), response);
					}
				}

				var update = new GorgiasCustomerRequest();
				var changed = false;
				// The trimmed remote name is compared with ordinal, case-sensitive equality, so a
				// change of case alone triggers an update.
				if (!string.Equals(gorgiasCustomer.Name?.Trim(), request.Name))
				{
					update.Name = request.Name;
					changed = true;
				}
				// A shared-email match keeps the other store's external id instead of overwriting
				// it.
				if (!sharedEmailCustomer && !string.Equals(gorgiasCustomer.ExternalId, request.ExternalId))
				{
					update.ExternalId = request.ExternalId;
					changed = true;
				}
				if (!string.IsNullOrEmpty(request.Language) && !string.Equals(gorgiasCustomer.Language, request.Language, StringComparison.InvariantCultureIgnoreCase))
				{
					update.Language = request.Language;
					changed = true;
				}
				if (!string.IsNullOrEmpty(request.Timezone) && !string.Equals(gorgiasCustomer.Timezone, request.Timezone, StringComparison.InvariantCultureIgnoreCase))
				{
					update.Timezone = request.Timezone;
					changed = true;
				}

				// Email is sent only when the remote customer has none; an existing remote email
				// is never replaced.
				if (string.IsNullOrWhiteSpace(gorgiasCustomer.Email))
				{
					update.Email = request.Email;
					changed = true;
				}
				
				var existingChannels = gorgiasCustomer.Channels ?? new List<GorgiasCustomerChannel>();
				// New channels are the requested ones that match no existing channel by type and
				// trimmed address, both ignoring case.
				var channels = request.Channels.Where(channel =>
					!existingChannels.Any(existing =>
						string.Equals(existing.Type, channel.Type, StringComparison.InvariantCultureIgnoreCase) &&
						string.Equals(existing.Address?.Trim(), channel.Address, StringComparison.InvariantCultureIgnoreCase))).ToList();

				if (channels.Any())
				{
					// The update carries the existing channels with their ids, followed by the new
					// ones. A new email channel is marked preferred only when no existing channel
					// is already preferred.
					update.Channels = existingChannels.Select(existing => new GorgiasCustomerChannel
					{
						Id = existing.Id,
						Type = existing.Type,
						Address = existing.Address,
						Preferred = existing.Preferred
					}).Concat(channels.Select(channel => new GorgiasCustomerChannel
					{
						Type = channel.Type,
						Address = channel.Address,
						Preferred = channel.Type == "email" && !existingChannels.Any(existing => existing.Preferred == true)
					})).ToList();
				}

				// No request is sent when no field changed and there are no new channels.
				if (changed || update.Channels != null)
				{
					var response = await _gorgiasHttpClient.UpdateCustomerAsync(connection, gorgiasCustomer.Id, update);
					if (response.IsMerged)
					{
						var mergedId = GorgiasHttpClient.ParseCustomerId(response.Location);
						if (mergedId != null)
						{
							details.AppendLine(response.FormatDetails()).AppendLine();

							gorgiasCustomer.Id = mergedId.Value;
							response = await _gorgiasHttpClient.UpdateCustomerAsync(connection, mergedId.Value, update);
						}
					}
					// If the channel update fails validation, channels are dropped. The update is
					// retried only when other fields changed; otherwise response becomes null and
					// the sync goes on without failing.
					if (!response.IsSuccess && response.IsValidationError && update.Channels != null)
					{
						details.AppendLine(response.FormatDetails()).AppendLine();

						update.Channels = null;
						response = changed ? await _gorgiasHttpClient.UpdateCustomerAsync(connection, gorgiasCustomer.Id, update) : null;
					}
					if (response != null)
					{
						details.AppendLine(response.FormatDetails()).AppendLine();

						if (!response.IsSuccess)
						{
							// Not found clears the link, so the next attempt searches by email
							// again instead of reusing a dead id.
							if (response.IsNotFound)
							{
								record.GorgiasCustomerId = null;
							}
							return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.UpdateCustomer", details.ToString(), response);
						}
					}
				}
			}
			// Data goes in its own update after the field update. Its version time is taken before
			// the call and is saved only if the call succeeds.
			DateTime? dataVersionUtc = null;
			if (data != null)
			{
				dataVersionUtc = DateTime.UtcNow;

				var update = new GorgiasCustomerRequest
				{
					Data = data
				};
				var response = await _gorgiasHttpClient.UpdateCustomerAsync(connection, gorgiasCustomer.Id, update);
				if (response.IsMerged)
				{
					var mergedId = GorgiasHttpClient.ParseCustomerId(response.Location);
					if (mergedId != null)
					{
						details.AppendLine(response.FormatDetails()).AppendLine();
						
						gorgiasCustomer.Id = mergedId.Value;
						response = await _gorgiasHttpClient.UpdateCustomerAsync(connection, mergedId.Value, update);
					}
				}
				details.AppendLine(response.FormatDetails()).AppendLine();

				if (!response.IsSuccess)
				{
					if (response.IsNotFound)
					{
						record.GorgiasCustomerId = null;
					}
					return await FailSyncAsync(record, settings, "Plugins.MelveVo.Gorgias.Logs.Fail.UpdateCustomerData", details.ToString(), response);
				}
			}
			
			// Saves the final remote id, which may come from a merge, a search or a creation,
			// along with the hash that the next run compares against.
			record.GorgiasCustomerId = gorgiasCustomer.Id;
			record.ExternalId = request.ExternalId;
			// The email is cut to the stored column length; the full email was already sent to
			// Gorgias.
			record.Email = CommonHelper.EnsureMaximumLength(request.Email, GorgiasDefaults.MaxEmailLength);
			record.PayloadHash = payloadHash;
			// When no data was sent, the earlier data version is kept rather than cleared.
			record.DataVersionUtc = dataVersionUtc ?? record.DataVersionUtc;
			record.Status = GorgiasSyncStatus.Synced;
			record.SyncedOnUtc = DateTime.UtcNow;
			record.Attempts = 0;
			record.LastError = null;
			record.NextAttemptOnUtc = null;
			await _customerSyncService.UpdateAsync(record);

			await _logService.LogAsync(settings, record.StoreId, GorgiasLogType.CustomerSync, GorgiasLogLevel.Success,
				$"Customer {customer.Id} synced to Gorgias {(created ? "created" : "updated")} as {gorgiasCustomer.Id}" + (data != null ? ". Data version sent." : string.Empty), details.ToString(), customerId: customer.Id);
			return new GorgiasSyncResult
			{
				Success = true,
				GorgiasCustomerId = gorgiasCustomer.Id
			};
		}

		#endregion
	}
}
