// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): RTK surveys, correction
// links and sources, reference stations (Brimeto.Ssi.Interfaces.Gnss.Rtk and
// Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Rtk).
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Ssi.Interfaces.Gnss;

namespace Brimeto.Ssi.Interfaces.Gnss.Rtk
{
    public enum LinkParameterType
    {
        BluetoothModem,
        ControllerInternet,
        ControllerModem,
        ExternalRadio,
        InternalBluetooth,
        InternalInternet,
        InternalModem,
        InternalRadio,
        RTXSatellite
    }

    public enum CorrectionDataSourceType
    {
        NTRIP,
        NTRIPWithVRSPosition,
        GSMInternal,
        GSMExternal,
        RadioRover,
        RadioBase,
        DirectIP,
        RtxViaSatellite,
        RtxViaIp,
        PPPService
    }

    public enum RtkFeatureType
    {
        XFill,
        PPP,
        UserIdentification
    }

    /// <summary>
    /// State of a survey; Expected is the idle state before a start and after an end.
    /// </summary>
    public enum SurveyState
    {
        Expected,
        Starting,
        Running,
        Stopping
    }

    public enum CorrectionDataFormat
    {
        RTCM20,
        RTCM30,
        RTXCART,
        CMR,
        CMRplus,
        CMRx,
        sCMRx,
        BrimetoRTX,
        CMRWithAntenna
    }

    public enum ReferenceFrameEpoch
    {
        Epoch1
    }

    public enum ReferenceFrame
    {
        NAD83_CORS96_ID_2011_2_0_0_2014_Jan01
    }

    public enum TectonicPlate
    {
        Eurasian
    }

    /// <summary>
    /// Parity of a serial radio port.
    /// </summary>
    public enum Parity
    {
    }

    public interface ILinkParameter
    {
    }

    public interface IRtkFeature
    {
    }

    public interface IBluetoothDevice
    {
    }

    public interface IRadioChannel
    {
    }

    public interface ICorrectionDataSource
    {
        CorrectionDataSourceType Type { get; }
    }

    public class SurveySettings
    {
        public SurveySettings(ICorrectionDataSource correctionDataSource)
        {
            CorrectionDataSource = correctionDataSource;
        }

        public ICorrectionDataSource CorrectionDataSource { get; private set; }
    }

    public class TectonicPlateInfo
    {
        public TectonicPlate TectonicPlate { get; set; }
        public double Distance { get; set; }
        public bool Inside { get; set; }
    }

    public class BluetoothDevice : IBluetoothDevice
    {
        public BluetoothDevice(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; private set; }
        public string Name { get; private set; }
    }

    public class BluetoothDeviceListContainer
    {
        public BluetoothDeviceListContainer(IEnumerable<IBluetoothDevice> devices)
        {
            Devices = devices;
        }

        public IEnumerable<IBluetoothDevice> Devices { get; private set; }
    }

    public class RadioChannel : IRadioChannel
    {
        public RadioChannel(int index, double frequency, bool enableLbt)
        {
            Index = index;
            Frequency = frequency;
            EnableLbt = enableLbt;
        }

        public int Index { get; private set; }
        public double Frequency { get; private set; }
        public bool EnableLbt { get; private set; }
    }

    public class LinkParameterBluetoothModemSettings : ILinkParameter
    {
        public LinkParameterBluetoothModemSettings(Func<BluetoothDeviceListContainer> getBluetoothDevices)
        {
            GetBluetoothDevices = getBluetoothDevices;
        }

        public Func<BluetoothDeviceListContainer> GetBluetoothDevices { get; private set; }
    }

    public class LinkParameterControllerInternetSettings : ILinkParameter
    {
        public LinkParameterControllerInternetSettings(Action connect)
        {
            Connect = connect;
        }

        public Action Connect { get; private set; }
    }

    public class LinkParameterControllerModemSettings : ILinkParameter
    {
    }

    public class LinkParameterInternalBluetoothSettings : ILinkParameter
    {
    }

    public class LinkParameterInternalInternetSettings : ILinkParameter
    {
    }

    public class LinkParameterInternalModemSettings : ILinkParameter
    {
    }

    public class LinkParameterInternalRadioSettings : ILinkParameter
    {
        public LinkParameterInternalRadioSettings(Func<IEnumerable<IRadioChannel>> getRadioChannels)
        {
            GetRadioChannels = getRadioChannels;
        }

        public Func<IEnumerable<IRadioChannel>> GetRadioChannels { get; private set; }
    }

    /// <summary>
    /// A serial radio: its channels are read with the port settings.
    /// </summary>
    public class LinkParameterExternalRadioSettings : ILinkParameter
    {
        public LinkParameterExternalRadioSettings(Func<int, int, int, int, Parity, IEnumerable<IRadioChannel>> getRadioChannels)
        {
            GetRadioChannels = getRadioChannels;
        }

        public Func<int, int, int, int, Parity, IEnumerable<IRadioChannel>> GetRadioChannels { get; private set; }
    }

    public class LinkParameterRTXSatelliteSettings : ILinkParameter
    {
    }

    public class RtkFeatureXFill : IRtkFeature
    {
    }

    public class RtkFeaturePPP : IRtkFeature
    {
    }

    public class RtkFeatureUserIdentification : IRtkFeature
    {
    }

    /// <summary>
    /// Common part of the correction data sources: the type and the formats offered.
    /// </summary>
    public abstract class CorrectionDataSourceSettingsBase : ICorrectionDataSource
    {
        protected CorrectionDataSourceSettingsBase(CorrectionDataSourceType type, IEnumerable<CorrectionDataFormat> supportedFormats)
        {
            Type = type;
            SupportedFormats = supportedFormats;
        }

        public CorrectionDataSourceType Type { get; private set; }
        public IEnumerable<CorrectionDataFormat> SupportedFormats { get; private set; }
    }

    public class CorrectionDataSourceNTRIPSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceNTRIPSettings(IEnumerable<CorrectionDataFormat> supportedFormats)
            : base(CorrectionDataSourceType.NTRIP, supportedFormats)
        {
        }

        public string MountPoint { get; set; }

        /// <summary>
        /// Takes the mount point from the caster's source table: the second field of its first
        /// STR row.
        /// </summary>
        public void RequestMountPoint(Func<IEnumerable<string[]>> getSourceTable)
        {
            string[] stream = getSourceTable().FirstOrDefault(r => r.Length > 1 && r[0] == "STR");
            if (stream != null)
            {
                MountPoint = stream[1];
            }
        }
    }

    public class CorrectionDataSourceNTRIPWithVRSPositionSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceNTRIPWithVRSPositionSettings(IEnumerable<CorrectionDataFormat> supportedFormats, Coordinates vrsPosition)
            : base(CorrectionDataSourceType.NTRIPWithVRSPosition, supportedFormats)
        {
            VrsPosition = vrsPosition;
        }

        public Coordinates VrsPosition { get; private set; }
    }

    public class CorrectionDataSourceGSMInternalSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceGSMInternalSettings(IEnumerable<CorrectionDataFormat> supportedFormats)
            : base(CorrectionDataSourceType.GSMInternal, supportedFormats)
        {
        }
    }

    public class CorrectionDataSourceGSMExternalSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceGSMExternalSettings(IEnumerable<CorrectionDataFormat> supportedFormats)
            : base(CorrectionDataSourceType.GSMExternal, supportedFormats)
        {
        }
    }

    public class CorrectionDataSourceRadioRoverSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceRadioRoverSettings(IEnumerable<CorrectionDataFormat> supportedFormats)
            : base(CorrectionDataSourceType.RadioRover, supportedFormats)
        {
        }
    }

    public class CorrectionDataSourceRadioBaseSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceRadioBaseSettings(IEnumerable<CorrectionDataFormat> supportedFormats)
            : base(CorrectionDataSourceType.RadioBase, supportedFormats)
        {
        }

        public Coordinates Coordinates { get; set; }
    }

    public class CorrectionDataSourceRtxViaSatelliteSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceRtxViaSatelliteSettings()
            : base(CorrectionDataSourceType.RtxViaSatellite, Enumerable.Empty<CorrectionDataFormat>())
        {
        }
    }

    public class CorrectionDataSourceRtxViaIpSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourceRtxViaIpSettings()
            : base(CorrectionDataSourceType.RtxViaIp, Enumerable.Empty<CorrectionDataFormat>())
        {
        }
    }

    public class CorrectionDataSourcePPPServiceSettings : CorrectionDataSourceSettingsBase
    {
        public CorrectionDataSourcePPPServiceSettings()
            : base(CorrectionDataSourceType.PPPService, Enumerable.Empty<CorrectionDataFormat>())
        {
        }
    }

    public class AdvancedBaseData
    {
    }

    public class ReferenceStation
    {
        public ReferenceStation(Coordinates coordinates, string name, int id, double distance, AdvancedBaseData advancedBaseData)
        {
            Coordinates = coordinates;
            Name = name;
            Id = id;
            Distance = distance;
            AdvancedBaseData = advancedBaseData;
        }

        public Coordinates Coordinates { get; private set; }
        public string Name { get; private set; }
        public int Id { get; private set; }
        public double Distance { get; private set; }
        public AdvancedBaseData AdvancedBaseData { get; private set; }
    }

    public class ReferenceStationUpdateEventArgs : EventArgs
    {
        public ReferenceStationUpdateEventArgs(ReferenceStation referenceStation)
        {
            ReferenceStation = referenceStation;
        }

        public ReferenceStation ReferenceStation { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Rtk
{
    using Brimeto.Ssi.Interfaces.Gnss.Rtk;

    /// <summary>
    /// RTK interface of a sensor; raises <see cref="ReferenceStationUpdate"/> for the updates its
    /// driver hands on.
    /// </summary>
    public abstract class SsiRtkBase : ISsiInterface
    {
        public event EventHandler<ReferenceStationUpdateEventArgs> ReferenceStationUpdate;

        public InterfaceType InterfaceType => InterfaceType.Rtk;

        public SurveyState SurveyState { get; protected set; }

        public abstract SurveySettings SurveySettings { get; }

        public abstract IEnumerable<LinkParameterType> ListSupportedLinkParameterTypes();

        public abstract IEnumerable<CorrectionDataSourceType> ListSupportedCorrectionDataSourceTypes(LinkParameterType linkParameterType);

        public abstract IEnumerable<RtkFeatureType> ListSupportedRtkFeatureTypes(CorrectionDataSourceType correctionDataSourceType);

        public abstract ILinkParameter CreateLinkParameter(LinkParameterType linkParameterType);

        public abstract IRtkFeature CreateRtkFeature(RtkFeatureType rtkFeatureType);

        public abstract void StartSurvey(SurveySettings settings);

        public abstract void CancelStartSurvey();

        public abstract void EndSurvey();

        public abstract void DisconnectCorrectionSource(LinkParameterType linkParameterType);

        public abstract ICorrectionDataSource CreateCorrectionDataSource(CorrectionDataSourceType correctionDataSourceType);

        public bool IsSupported(LinkParameterType linkParameterType)
        {
            return ListSupportedLinkParameterTypes().Contains(linkParameterType);
        }

        protected void OnReferenceStationUpdate(object sender, ReferenceStationUpdateEventArgs e)
        {
            EventHandler<ReferenceStationUpdateEventArgs> handler = ReferenceStationUpdate;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
