using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace CybeLor.AppSuite.Net;

/// <summary>
/// Monitor of network state.
/// </summary>
public class NetworkManager : INotifyPropertyChanged
{
	// Fields.
	volatile bool isNetworkConnected;
	volatile PhysicalAddress? primaryPhysicalAddress;
	readonly Lock syncLock = new();


	// Constructor.
	NetworkManager()
	{
		this.Refresh();
		NetworkChange.NetworkAddressChanged += (_, _) => this.Refresh();
		NetworkChange.NetworkAvailabilityChanged += (_, _) => this.Refresh();
	}


	/// <summary>
	/// Get default instance.
	/// </summary>
	public static NetworkManager Default { get; } = new();


	/// <summary>
	/// Check whether a network connection is available or not.
	/// </summary>
	public bool IsNetworkConnected => this.isNetworkConnected;


	/// <summary>
	/// Get physical address of primary network interface, or null if there is no such interface.
	/// </summary>
	public PhysicalAddress? PrimaryPhysicalAddress => this.primaryPhysicalAddress;


	/// <summary>
	/// Raised when property has been changed.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;


	// Refresh state from network interfaces.
	void Refresh()
	{
		// find primary interface
		var primaryInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(it =>
			it.OperationalStatus == OperationalStatus.Up && it.NetworkInterfaceType != NetworkInterfaceType.Loopback);

		// update state
		var isConnected = primaryInterface is not null;
		var changedPropertyNames = new List<string>();
		lock (this.syncLock)
		{
			if (this.isNetworkConnected != isConnected)
			{
				this.isNetworkConnected = isConnected;
				changedPropertyNames.Add(nameof(IsNetworkConnected));
			}
			var physicalAddress = primaryInterface?.GetPhysicalAddress();
			if (!Equals(this.primaryPhysicalAddress, physicalAddress))
			{
				this.primaryPhysicalAddress = physicalAddress;
				changedPropertyNames.Add(nameof(PrimaryPhysicalAddress));
			}
		}

		// raise events
		foreach (var propertyName in changedPropertyNames)
			this.PropertyChanged?.Invoke(this, new(propertyName));
	}
}
