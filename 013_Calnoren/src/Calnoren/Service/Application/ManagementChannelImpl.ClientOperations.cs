using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Vpn;
using Foundation.Rpc;
using Foundation.ServiceDiscovery.VirtualLocations;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using NLog;
using TeamVpnLocation = Foundation.Common.Vpn.VpnLocation;
using VirtualLocation = Foundation.ServiceDiscovery.VirtualLocations.VirtualLocation;
using VpnLocation = Foundation.Common.Vpn.VpnLocation;
using Review = Calnoren.Common.Support.Review.Review;
using Section = Calnoren.Common.Support.Zendesk.Section;
using Vote = Calnoren.Common.Support.Zendesk.Vote;
using TicketRequest = Calnoren.Common.Support.Zendesk.TicketRequest;
using Article = Calnoren.Common.Support.Zendesk.Article;
using ArticleComment = Calnoren.Common.Support.Zendesk.ArticleComment;
using BundleState = Calnoren.Common.Rpc.BundleState;

namespace Calnoren.Service.Application
{
	public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable 
	{
		public Task<Section[]> GetSections(string locale)
		{
			return SafeGetSections(locale);
		}

		public Task<Vote> CreateVote(Vote vote)
		{
			return Vote(vote);
		}

		public Task<Article[]> GetArticles(long sectionId, string locale)
		{
			return SafeGetArticlesBy(sectionId, locale);
		}
	
		public Task<SubmitReviewResponse> SubmitRating(Review review)
		{
			return SubmitReview(review);
		}

		public Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest)
		{
			return RequestZendeskTicket(ticketRequest);
		}

		public Task<ArticleComment> CreateComment(ArticleComment articleComment)
		{
			// The operation always fails with a fault instead of returning a task.
			throw CreateFaultException("CreateComment()", "NotImplemented");
		}
		
		public async Task<string[]> GetAvailableVirtualLocations()
		{
			var locations = await QueryVirtualLocations();
			// Each parent code is followed directly by its child codes, giving one flat list in
			// which parents come before their children.
			return locations.SelectMany(x => new[] { x.Code }.Concat(x.Children ?? new string[0])).ToArray();
		}

		public Task<string> GetVirtualLocation()
		{
			return Task.FromResult<string>(_virtualLocation.Value);
		}

		/// <summary>
		/// The main application.
		/// </summary>
		/// <param name="location">The location.</param>
		/// <remarks>
		/// The purpose of this method belongs exclusively to the main application. Any other application (like the network manager) MUST NOT use this method. 
		/// </remarks>
		public async Task SetVirtualLocation(string location)
		{
			Logger.Trace("SetVirtualLocation({0})", location);

			var virtualLocation = await QueryVirtualLocations().ConfigureAwait(false);
			// Both top-level codes and child codes count as valid, matching the flattened list
			// that GetAvailableVirtualLocations returns. A null Children collection is treated as
			// empty.
			var isValid = virtualLocation.Any(x => x.Code == location || (x.Children ?? new string[0]).Contains(location));
			Logger.Trace("SetVirtualLocation({0}) is valid: {1}", location, isValid);
			// An unknown location is ignored silently: the stored value, the broadcast and the
			// settings stay untouched, and the caller gets no error.
			if (!isValid) return;

			// The in-memory value is set and broadcast before the settings write, so clients see
			// the change even if persisting it fails afterwards.
			_virtualLocation.Value = location;
			_eventsBroadcaster.OnVirtualLocationChanged(location);
			await SettingsAccessor.Instance.UpdateAsync((s, t) => s.DefaultVpnLocation = location);
		}

		public Task PreselectVirtualLocation(string location)
		{
			// The preselection is only stored here. It is neither validated nor broadcast nor
			// persisted, which sets it apart from SetVirtualLocation.
			_preselectedVirtualLocation = location;
			return TaskServices.CompletedTask;
		}

		private void HandleVirtualLocationChanged(object sender, ValueEventArgs<string> args)
		{
			_eventsBroadcaster.OnVirtualLocationChanged(args.Value);
		}

		private async Task<IEnumerable<TeamVpnLocation>> QueryVirtualLocations()
		{
			return await LoadAvailableVpnLocationsAsync().ConfigureAwait(false);
		}

		private TeamVpnLocation CreateVpnLocation(VirtualLocation virtualLocation)
		{
			// Children are built recursively, but only their codes are kept, so a grandchild's
			// code is not carried up to this level.
			var children = virtualLocation.Children?.Select(CreateVpnLocation).Select(x => x.Code).ToArray();
			// A null child list uses the single-argument constructor, while an empty list still
			// goes through the constructor that takes children.
			if (children is null)
			{
				return new TeamVpnLocation(virtualLocation.Code);
			}

			return new TeamVpnLocation(virtualLocation.Code, children);
		}
		
		internal IFirstRunService FirstRunService => _firstRunService;

		public void Dispose()
		{
			DisposeAsync().AsTask().GetAwaiter().GetResult();
		}
		
		/// <summary>
		/// This method MUST have same signature as other servers (support, update), since all these tasks are handled
		/// by the main server service SMC-919.
		/// </summary>
		public void SubscribeToEvents()
		{
			try
			{
				// This must run inside a WCF operation, because OperationContext.Current only
				// gives access to the callback channel of the calling client.
				var channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();
				AddCallbackChannel(channel);
			}
			catch (Exception ex)
			{
				// Any failure, including having no operation context, is logged and then sent back
				// to the client as a fault.
				Logger.Error(ex, "Subscribing to management events failed: {0}", "SubscribeToEvents()");
				var message = ex.GetBaseException().Message;
				throw CreateFaultException("SubscribeToEvents()", message);
			}
		}

		/// <summary>
		/// This method MUST have same signature as other servers (support, update), since all these tasks are handled
		/// by the main server service SMC-919.
		/// </summary>
		public void UnsubscribeFromEvents()
		{
			try
			{
				var channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();
				RemoveCallbackChannel(channel);
			}
			catch (Exception ex)
			{
				// The same fault path is used when a channel is removed.
				Logger.Error(ex, "Subscribing to management events failed: {0}", "UnsubscribeFromEvents()");
				var message = ex.GetBaseException().Message;
				throw CreateFaultException("UnsubscribeFromEvents()", message);
			}
		}

		/// <summary>
		/// Returns whether the communication is working as expected.
		/// </summary>
		/// <returns>True: the application answering is running as expected.</returns>
		public Task<bool> CheckHeartbeat(bool communicationLayerOnly)
		{
			// CMW-1166: Returning false is meaningless as it has no effect. The NM-24 feature to one day return
			// something else again from CheckHeartbeat is not implemented anyway, so clean this up. Keep the
			// communicationLayerOnly parameter in case we one day get to NM-24.
			return TaskServices.TrueTask;
		}

		/// <summary>
		/// This feature is no longer implemented because there no longer is an installer.
		/// </summary>
		public Task<ApplicationUpdateStatus> GetUpdateStatus()
		{
			return DefaultApplicationUpdateStatusTask;
		}

		public async Task<UserTrafficStatistics[]> GetUserTrafficStatistics()
		{
			// The service's single statistics record is wrapped in a one-element array.
			return new[] { await GetUserTrafficStatisticsAsync().ConfigureAwait(false) };
		}

		public async Task<bool> UpdateQuickLocations(string quickLocation)
		{
			try
			{
				var appSettings = await SettingsAccessor.Instance.ReadAsync().ConfigureAwait(false);
				var quickLocations = appSettings.QuickLocations;
				// Toggle semantics: a location already present is removed, otherwise it is added.
				// Calling twice with the same code restores the original list.
				if (quickLocations.Contains(quickLocation))
					quickLocations = quickLocations.Where(x => x != quickLocation).ToArray();
				else
				{
					// Union keeps the existing order and drops duplicates, so the new location
					// lands last; a fifth one pushes out the oldest.
					quickLocations = quickLocations.Union(new[] { quickLocation }).ToArray();
					if (quickLocations.Length > 4)
						quickLocations = quickLocations.Skip(quickLocations.Length - 4).ToArray();
				}

				// The update result is converted to a bool with Non(Flaw.Missing) and Coalesce, so
				// the caller gets a success flag rather than the update result itself.
				return (await SettingsAccessor.Instance.UpdateAsync((s, t) => s.QuickLocations = quickLocations).ConfigureAwait(false))
					.Non(Flaw.Missing)
					.Coalesce();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Updating quick locations failed: {0}", ex.GetBaseException().Message);
				var message = ex.GetBaseException().Message;
				throw CreateFaultException(-1, message);
			}
		}

		/// <summary>
		/// This method deviates from the other interfaces by advertising the search on the underlying adapter instead of on the
		/// root interface. This way we get a correct picture of the adapter.
		/// </summary>
		public async Task<WlanNetworkAdapterInfo> GetActiveWlanAdapterInfo()
		{
			try
			{
				return await GetWlanNetworkAdapterInfoCoreAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Retrieving information about the primary network interface failed.");
				var message = ex.GetBaseException().Message;
				throw CreateFaultException(-1, message);
			}
		}

		/// <summary>
		/// This method deviates from the other interfaces by advertising the search on the underlying adapter instead of on the
		/// root interface. This way we get a correct picture of the adapter.
		/// </summary>
		public WlanNetworkAdapterInfo GetWlanAdapterInfoForPrimaryInterface()
		{
			return SafeInvoke(() =>
			{
				return GetWlanNetworkAdapterInfo();
			}, "GetWlanAdapterInfoForPrimaryInterface()");
		}
	
		public async Task<FirstRunState> GetFirstRunState()
		{
			
			Logger.Trace("GetFirstRunState()");

			
			var settings = await SettingsAccessor.Instance.ReadAsync().ConfigureAwait(false);
			

			var result = new FirstRunState
			{
				ShowLicenseAgreement = false,
				ShowPrivacyPolicy = settings.ShowPrivacyPolicy,
				PrivacyPolicyUrl = settings.PrivacyPolicyUrl  ?? "",
				PrivacyPolicyLocalUrl = settings.PrivacyPolicyLocalUrl ?? ""
			};

			Logger.Trace("GetFirstRunState() = {0}", result);
			return result;
		}

		public async Task<string[]> GetQuickLocations()
		{
			try
			{
				var settings = await SettingsAccessor.Instance.ReadAsync().ConfigureAwait(false);
				return settings.QuickLocations;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Retrieving quick locations failed: {0}", ex.GetBaseException().Message);
				var message = ex.GetBaseException().Message;
				throw CreateFaultException(-1, message);
			}
		}
		

		/// <summary>
		/// placeholder method because a music admin server (server.exe) implementation is not required for quickconnect.
		/// </summary>
		public Task<bool> Update()
		{
			return TaskServices.FalseTask;
		}

		/// <summary>
		/// placeholder method because a music admin server (server.exe) implementation is not required for quickconnect.
		/// </summary>
		public Task PauseAdvertisements()
		{
			return TaskServices.CompletedTask;
		}

		/// <summary>
		/// placeholder method because a music admin server (server.exe) implementation is not required for quickconnect.
		/// </summary>
		public Task ResumeAdvertisements()
		{
			return TaskServices.CompletedTask;
		}


		public async Task<TrialwareStatus> GetTrialwareStatus()
		{
			try
			{
				var s = await SettingsAccessor.Instance.ReadAsync().ConfigureAwait(false);
				// The settings read here does not feed into the result, but a failure while
				// reading it still produces a fault.
				return CreateTrialStatus();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Retrieving trialware state failed: {0}", ex.GetBaseException().Message);
				var message = ex.GetBaseException().Message;
				throw CreateFaultException(-1, message);
			}
		}

		public async Task<bool> UpdateSurveyMonkeyStatus()
		{
			try
			{
				// The trial status just read is written back unchanged. The only outcome reported
				// is whether that update succeeded.
				var status = (await SettingsAccessor.Instance.ReadAsync().ConfigureAwait(false)).TrialStatus;
				var result = await SettingsAccessor.Instance.UpdateAsync((s, t) => s.TrialStatus = status);

				return result.IsSuccess.ToBool();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Updating trialware state failed: {0}", ex.GetBaseException().Message);
				var message = ex.GetBaseException().Message;
				throw CreateFaultException(-1, message);
			}
		}

		/// <summary>
		/// The cast expects SafeInvoke to hand back the service's boolean result, which is then
		/// mapped to one of the cached completed tasks.
		/// </summary>
		public Task<bool> GetGdprPolicyAccepted() => (bool)SafeInvoke(() => GetGdprPolicyAcceptedCore(), "GetGdprPolicyAccepted()") ? TaskServices.TrueTask : TaskServices.FalseTask;

		public Task AcceptGdprPolicy(bool accept)
		{
			SafeInvoke(x => SetGdprPolicyAccepted(x), accept, "AcceptGdprPolicy()");

			return TaskServices.CompletedTask;
		}

		public Task ConfirmUpsellRequest(UpsellRequest request)
		{
			Logger.Trace("{0}: {1}", nameof(ConfirmUpsellRequest), request);
			SafeInvoke(x => ConfirmUpsellRequestCore(x), request, nameof(ConfirmUpsellRequest));

			return TaskServices.CompletedTask;
		}




		public KeyedValueMetadata[] QueryServiceState(Guid[] keys)
		{
			return SafeInvoke(() =>
			{
				var result = new List<KeyedValueMetadata>();
				// A null or empty key array means every known value is returned. Otherwise only
				// the requested keys are included.
				if ((keys?.Any() ?? false) == false || keys.Contains(KeyedValues.QUICK_LOCATION))
					try
					{
						// A failure reading quick locations is logged and swallowed, so the caller
						// gets an empty array rather than a fault.
						if (SettingsAccessor.Instance.Read().QuickLocations is { } quickLocations)
							result.Add(CreateKeyedValueMetadata(KeyedValues.QUICK_LOCATION, quickLocations));
					}
					catch (Exception ex)
					{
						Logger.Error(ex, "Unable to return quick locations: {0}", ex.GetBaseException().Message);
					}

				// Null entries are removed so callers never get null elements in the array.
				return (from x in result where x is not null select x).ToArray();
			}, "QueryServiceState");
		}

		public Task UpdateCurrentLocalization(string code)
		{
			SafeInvoke(x => SetLanguageCode(x), code, "UpdateCurrentLocalization()");

			return TaskServices.CompletedTask;
		}

		public Task<BandwidthData> GetBandwidthData() => Task.FromResult(SafeInvoke(() => GetBandwidth(), "GetBandwidthData()"));

		public async Task<string> GetIPv4Address()
		{
			Logger.Trace("GetIPv4Address()");
			try
			{
				// Any failure is logged and returned as an empty string instead of a fault, so an
				// empty result means the address is unknown.
				var address = await GetIPAddressAsyncCore().ConfigureAwait(false);
				Logger.Trace("GetIPv4Address() = {0}", address);

				return address;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Unable to retrieve current IPv4 address");
				return "";
			}
		}

		public async Task<string> GetISPName()
		{
			Logger.Trace("GetISPName()");
			try
			{
				// Failures return an empty string rather than a fault, just as GetIPv4Address
				// does.
				var name = await GetInternetServiceProviderAsyncCore().ConfigureAwait(false);
				Logger.Trace("GetISPName() = {0}", name);

				return name;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Unable to retrieve current ISP name");
				return "";
			}
		}

		public Task<bool> GetIsInternetConnected() => Task.FromResult(SafeInvoke(() => IsConnectedToInternet(), nameof(GetIsInternetConnected)));

		public string GetVersion()
		{
			return _productInstance.Version.ToString();
		}

		public string GetDeviceHash()
		{
			return _productInstance.DeviceHash.Value;
		}

		public async Task<BundleState> GetBundleState()
		{
			var state = _productInstance.GetBundleState();
			// The product's bundle state flags are rebuilt as the RPC BundleState type.
			return BundleState.FromFlags(state);
		}
		
		
	}
}
