/*
 * Implements the RTK side of a simulated GNSS driver on top of SsiRtkBase, taking its positions
 * and reference station updates from the simulator owned by a MockSensor. The constructor
 * subscribes to the simulator's events, so the last coordinate observation is cached and reference
 * station updates are passed on to the base class. The List methods chain together: link parameter
 * type, then correction data source types, then RTK feature types. Each chosen value can then be
 * turned into a settings object by the matching Create method. StartSurvey, CancelStartSurvey and
 * EndSurvey move SurveyState through Starting, Running, Stopping and Expected, with cancellation
 * signalled by throwing.
 */
using System;
using System.Collections.Generic;

using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Rtk;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.Interfaces;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Rtk;

namespace MockGnssDriver
{
	/// <summary>
	/// This class is the RTK implementation of the MockGnss driver 
	/// </summary>
	class MockRtkDriver : SsiRtkBase
	{
		/// <summary>
		/// Source of sensor error checks and of the simulator whose events and wait handle drive
		/// this class.
		/// </summary>
		private readonly MockSensor _MockSensor;
		/// <summary>
		/// Assigned only once StartSurvey reaches Running, and not cleared by EndSurvey, so
		/// SurveySettings keeps returning the last started settings (null before any survey).
		/// </summary>
		private SurveySettings _SurveySettings;
		/// <summary>
		/// Latest coordinate from the simulator, starting at (0,0,0) until the first coordinate
		/// observation arrives, and copied into new NTRIP-with-VRS and radio base correction
		/// sources.
		/// </summary>
		private Coordinates _CurrentCoordinates;
		
		/// <summary>
		/// Subscribing here means coordinates are tracked from construction on, even before any
		/// survey is started.
		/// </summary>
		public MockRtkDriver(MockSensor sensor)
		{
			_MockSensor = sensor;
			_MockSensor.Simulator.NewPositioningObservations += Handler_NewPositioningObservation;
			_MockSensor.Simulator.NewReferenceStationUpdate += Handler_NewReferenceStationUpdate;
			_CurrentCoordinates = new Coordinates(0,0,0);
		}

		/// <summary>
		/// Observation sets without a coordinate leave the cached value unchanged, so
		/// _CurrentCoordinates always holds the most recent coordinate seen.
		/// </summary>
		private void Handler_NewPositioningObservation(object sender, PositioningObservationEventArgs e)
		{
			if (e.GetObservations().HasObservation<ICoordinateObservation>(ObservationType.Coordinate))
			{
				_CurrentCoordinates = e.GetObservations().GetObservation<ICoordinateObservation>(ObservationType.Coordinate).Coordinates;
			}
		}

		/// <summary>
		/// Forwards the simulator's update unchanged, original sender included, through the base
		/// class event raiser.
		/// </summary>
		private void Handler_NewReferenceStationUpdate(object sender, ReferenceStationUpdateEventArgs e)
		{
			OnReferenceStationUpdate(sender, e);
		}

		public override SurveySettings SurveySettings { get { return _SurveySettings; } }

		/// <summary>
		/// Because this is an iterator, ThrowSensorErrors runs only when the caller starts
		/// enumerating, not when the method is called.
		/// </summary>
		public override IEnumerable<LinkParameterType> ListSupportedLinkParameterTypes()
		{
			_MockSensor.ThrowSensorErrors();
			yield return LinkParameterType.BluetoothModem;
			yield return LinkParameterType.ControllerInternet;
			yield return LinkParameterType.ControllerModem;
			yield return LinkParameterType.ExternalRadio;
			yield return LinkParameterType.InternalInternet;
			yield return LinkParameterType.InternalModem;
			yield return LinkParameterType.InternalRadio;
			yield return LinkParameterType.RTXSatellite;
		}

		/// <summary>
		/// Maps a link type to the correction sources it can carry. For example, ExternalRadio
		/// yields RadioRover then RadioBase. A link type without a case yields an empty sequence
		/// rather than throwing, and no sensor error check is made here.
		/// </summary>
		public override IEnumerable<CorrectionDataSourceType> ListSupportedCorrectionDataSourceTypes(LinkParameterType linkParameterType)
		{
			switch (linkParameterType)
			{
				case LinkParameterType.ControllerInternet:
					yield return CorrectionDataSourceType.NTRIP;
					yield return CorrectionDataSourceType.NTRIPWithVRSPosition;
					break;
				case LinkParameterType.InternalInternet:
					yield return CorrectionDataSourceType.GSMInternal;
					break;
				case LinkParameterType.ControllerModem:
					yield return CorrectionDataSourceType.GSMExternal;
					break;
				case LinkParameterType.BluetoothModem:
					yield return CorrectionDataSourceType.GSMExternal;
					break;
				case LinkParameterType.InternalModem:
					yield return CorrectionDataSourceType.GSMInternal;
					break;
				case LinkParameterType.InternalRadio:
					yield return CorrectionDataSourceType.RadioRover;
					yield return CorrectionDataSourceType.RadioBase;
					break;
				case LinkParameterType.ExternalRadio:
					yield return CorrectionDataSourceType.RadioRover;
					yield return CorrectionDataSourceType.RadioBase;
					break;
				case LinkParameterType.InternalBluetooth:
					yield return CorrectionDataSourceType.GSMExternal;
					break;
				case LinkParameterType.RTXSatellite:
					yield return CorrectionDataSourceType.RtxViaSatellite;
					yield return CorrectionDataSourceType.RtxViaIp;
					yield return CorrectionDataSourceType.PPPService;
					break;
			}
		}

		/// <summary>
		/// The six listed sources share the same three features. RadioBase, RtxViaSatellite,
		/// RtxViaIp and PPPService yield an empty sequence, as does any source not listed.
		/// </summary>
		public override IEnumerable<RtkFeatureType> ListSupportedRtkFeatureTypes(CorrectionDataSourceType correctionDataSourceType)
		{
			switch (correctionDataSourceType)
			{
				case CorrectionDataSourceType.NTRIP:
				case CorrectionDataSourceType.GSMExternal:
				case CorrectionDataSourceType.GSMInternal:
				case CorrectionDataSourceType.RadioRover:
				case CorrectionDataSourceType.NTRIPWithVRSPosition:
				case CorrectionDataSourceType.DirectIP:
					yield return RtkFeatureType.XFill;
					yield return RtkFeatureType.PPP;
					yield return RtkFeatureType.UserIdentification;
					break;
			}
		}

		/// <summary>
		/// The IsSupported check runs before the switch, so an unsupported type throws there and
		/// the default case only catches types that pass that check without a case of their own.
		/// </summary>
		public override ILinkParameter CreateLinkParameter(LinkParameterType linkParameterType)
		{
			if (!IsSupported(linkParameterType))
				throw new ArgumentException("Given link parameter type is not supported.", "link parameter type");

			switch (linkParameterType)
			{
				case LinkParameterType.BluetoothModem:
					// The Bluetooth and radio settings get a callback rather than a list, so the
					// device or channel list is built each time the settings object invokes it.
					return new LinkParameterBluetoothModemSettings(GetBluetoothDevices);
				case LinkParameterType.ControllerInternet:
					return new LinkParameterControllerInternetSettings(() => { });
				case LinkParameterType.ControllerModem:
					return new LinkParameterControllerModemSettings();
				case LinkParameterType.InternalBluetooth:
					return new LinkParameterInternalBluetoothSettings();
				case LinkParameterType.InternalInternet:
					return new LinkParameterInternalInternetSettings();
				case LinkParameterType.InternalModem:
					return new LinkParameterInternalModemSettings();
				case LinkParameterType.InternalRadio:
					return new LinkParameterInternalRadioSettings(GetRadioChannels);
				case LinkParameterType.ExternalRadio:
					return new LinkParameterExternalRadioSettings(GetRadioChannels);
				case LinkParameterType.RTXSatellite:
					return new LinkParameterRTXSatelliteSettings();
				default:
					throw new ArgumentException("Invalid link parameter type.", "link parameter type");
			}
		}

		/// <summary>
		/// Returns a container holding a single fixed device entry.
		/// </summary>
		private BluetoothDeviceListContainer GetBluetoothDevices()
		{
			var bluetoothDeviceList = new List<IBluetoothDevice>();

			string address = "0815";
			string name = "BrimetoMockMobilePhone";
			bluetoothDeviceList.Add(new BluetoothDevice(address, name));

			return new BluetoothDeviceListContainer(bluetoothDeviceList);
		}

		/// <summary>
		/// Parameterless overload used by the internal and external radio settings. It returns one
		/// channel at index 2 with listen-before-talk enabled.
		/// </summary>
		private IEnumerable<IRadioChannel> GetRadioChannels()
		{
			var radioChannelList = new List<IRadioChannel>();

			bool enableLbt = true;
			int index = 2;
			double frequency = 99.99;
			radioChannelList.Add(new RadioChannel(index, frequency, enableLbt));

			return radioChannelList;
		}

		private IEnumerable<IRadioChannel> GetRadioChannels(int port, int baudRate, int dataBits, int stopBits, Parity parity)
		{
			var radioChannelList = new List<IRadioChannel>();

			bool enableLbt = true;
			int index = 1;
			double frequency = 99.99;
			radioChannelList.Add(new RadioChannel(index, frequency, enableLbt));

			return radioChannelList;
		}

		/// <summary>
		/// Accepts only the three feature types that ListSupportedRtkFeatureTypes can yield. Any
		/// other type throws ArgumentException.
		/// </summary>
		public override IRtkFeature CreateRtkFeature(RtkFeatureType rtkFeatureType)
		{
			switch (rtkFeatureType)
			{
				case RtkFeatureType.XFill:
					return new RtkFeatureXFill();

				case RtkFeatureType.PPP:
					return new RtkFeaturePPP();

				case RtkFeatureType.UserIdentification:
					return new RtkFeatureUserIdentification();
			}
			throw new ArgumentException("The given RTK feature type is not supported.", "Rtk feature type");
		}

		/// <summary>
		/// Sensor errors are thrown before SurveyState changes, so a failing sensor leaves the
		/// state untouched. The settings must carry a non-null CorrectionDataSource, because its
		/// Type is read below.
		/// </summary>
		public override void StartSurvey(SurveySettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException("Settings");

			_MockSensor.ThrowSensorErrors();
			SurveyState = SurveyState.Starting;

			CorrectionDataSourceNTRIPSettings ntripSettings = settings.CorrectionDataSource as CorrectionDataSourceNTRIPSettings;
			if (ntripSettings != null)
			{
				// An NTRIP source without a mount point gets a callback for a mount point table.
				// Each row has three fields: record tag, mount point name and format.
				if (String.IsNullOrEmpty(ntripSettings.MountPoint))
				{
					ntripSettings.RequestMountPoint(()=>
					{
						var l = new List<string[]>();
						l.Add(new string[] { "STR", "MOCK_MOUNT_POINT1", "RTCM" });
						l.Add(new string[] { "STR", "MOCK_MOUNT_POINT2", "CMR" });
						return l;
					});
				}
			}

			// The correction source type name is the key handed to the simulator.
			_MockSensor.Simulator.WaitForReferenceStation(settings.CorrectionDataSource.Type.ToString());
			// CancelStartSurvey changes SurveyState while a start is in progress. If that happens
			// before this check, the start ends in an exception and neither Running nor the
			// settings are stored.
			if (SurveyState != SurveyState.Starting)
				throw new Brimeto.Ssi.OperationCanceledException("Start survey was canceled.");
			SurveyState = SurveyState.Running;
			_SurveySettings = settings;
		}

		/// <summary>
		/// The call throws OperationCanceledException every time it succeeds, and the state ends at
		/// Expected. Releasing the wait handle lets a pending StartSurvey get past its wait and see
		/// a state other than Starting.
		/// </summary>
		public override void CancelStartSurvey()
		{
			_MockSensor.ThrowSensorErrors();
			SurveyState = SurveyState.Stopping;
			_MockSensor.Simulator.ReleaseWaitHandle();
			SurveyState = SurveyState.Expected;
			throw new Brimeto.Ssi.OperationCanceledException("Start survey was canceled.");
		}

		/// <summary>
		/// Resets the simulator's reference station between the Stopping and Expected states. The
		/// stored survey settings are left in place.
		/// </summary>
		public override void EndSurvey()
		{
			_MockSensor.ThrowSensorErrors();
			SurveyState = SurveyState.Stopping;
			_MockSensor.Simulator.ResetReferenceStation();
			SurveyState = SurveyState.Expected;
		}

		public override void DisconnectCorrectionSource(LinkParameterType linkParameterType) { }

		/// <summary>
		/// NTRIPWithVRSPosition and RadioBase capture whatever _CurrentCoordinates holds at
		/// creation time, which is (0,0,0) if no coordinate has been observed. RTX and PPP service
		/// sources take no format list. Unknown types throw ArgumentException.
		/// </summary>
		public override ICorrectionDataSource CreateCorrectionDataSource(CorrectionDataSourceType correctionDataSourceType)
		{
			switch (correctionDataSourceType)
			{
				case CorrectionDataSourceType.NTRIP:
					return new CorrectionDataSourceNTRIPSettings(GetSupportedCorrectionDataFormats());

				case CorrectionDataSourceType.NTRIPWithVRSPosition:
					return new CorrectionDataSourceNTRIPWithVRSPositionSettings(GetSupportedCorrectionDataFormats(), _CurrentCoordinates);

				case CorrectionDataSourceType.GSMInternal:
					return new CorrectionDataSourceGSMInternalSettings(GetSupportedCorrectionDataFormats());

				case CorrectionDataSourceType.GSMExternal:
					return new CorrectionDataSourceGSMExternalSettings(GetSupportedCorrectionDataFormats());

				case CorrectionDataSourceType.RadioRover:
					return new CorrectionDataSourceRadioRoverSettings(GetRadioCorrectionDataFormats());

				case CorrectionDataSourceType.RadioBase:
					var radioBase = new CorrectionDataSourceRadioBaseSettings(GetRadioCorrectionDataFormats()); 
					radioBase.Coordinates = _CurrentCoordinates;
					return radioBase;

				case CorrectionDataSourceType.RtxViaSatellite:
					return new CorrectionDataSourceRtxViaSatelliteSettings();

				case CorrectionDataSourceType.RtxViaIp:
					return new CorrectionDataSourceRtxViaIpSettings();

				case CorrectionDataSourceType.PPPService:
					return new CorrectionDataSourcePPPServiceSettings();
			}
			throw new ArgumentException("Invalid correction data source type", "Correction data source type");
		}

		private IEnumerable<ReferenceFrameEpoch> GetSupportedReferenceFrameEpochs()
		{
			yield return ReferenceFrameEpoch.Epoch1;
		}

		/// <summary>
		/// Format list shared by the NTRIP and GSM correction sources.
		/// </summary>
		private IEnumerable<CorrectionDataFormat> GetSupportedCorrectionDataFormats()
		{
			yield return CorrectionDataFormat.RTCM20;
			yield return CorrectionDataFormat.RTCM30;
			yield return CorrectionDataFormat.RTXCART;
		}

		private IEnumerable<TectonicPlateInfo> GetTectonicPlateInfo(Coordinates coordinates)
		{
			yield return new TectonicPlateInfo() { TectonicPlate = TectonicPlate.Eurasian, Distance = 0, Inside = true };
		}

		/// <summary>
		/// Format list shared by the radio rover and radio base correction sources.
		/// </summary>
		private IEnumerable<CorrectionDataFormat> GetRadioCorrectionDataFormats()
		{
			yield return CorrectionDataFormat.CMR;
			yield return CorrectionDataFormat.CMRplus;
			yield return CorrectionDataFormat.CMRx;
			yield return CorrectionDataFormat.sCMRx;
			yield return CorrectionDataFormat.BrimetoRTX;
			yield return CorrectionDataFormat.CMRWithAntenna;
		}

		private IEnumerable<ReferenceFrame> GetSupportedReferenceFrames()
		{
			yield return ReferenceFrame.NAD83_CORS96_ID_2011_2_0_0_2014_Jan01;
		}
	}
}
