// Stand-in for Mono.Android's device services: Android.Locations, Android.Bluetooth,
// Android.Hardware.Camera2, Android.Media and Android.Net. Plain behaviour: the location manager
// delivers to its registered listeners what is fed to it (SetTestProviderLocation, as Android's
// test providers do), on the main looper; Bluetooth's paired devices are those named in the data
// folder's bluetooth/paired_devices.txt, one a line: NAME ADDRESS HOST:PORT (the name may hold
// spaces), and a socket to such a device is a TCP connection to HOST:PORT, so that a receiver or
// locator simulator on this machine stands on the other side; one back camera ("0") opens,
// focuses and exposes at once, shows a blank preview and captures blank (black) JPEG frames of
// the size asked of it, handed through its ImageReader as Camera2 does; media players play
// nothing; the network is connected.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.Locations
{
    public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }
    public enum GpsEvent { Started = 1, Stopped = 2, FirstFix = 3, SatelliteStatus = 4 }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        private double m_dAltitude;
        private float m_dAccuracy, m_dVerticalAccuracy;
        public Location(string szProvider) { Provider = szProvider; }
        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public long Time { get; set; }
        public Bundle Extras { get; set; }
        public bool HasAltitude { get; private set; }
        public double Altitude { get => m_dAltitude; set { m_dAltitude = value; HasAltitude = true; } }
        public bool HasAccuracy { get; private set; }
        public float Accuracy { get => m_dAccuracy; set { m_dAccuracy = value; HasAccuracy = true; } }
        public bool HasVerticalAccuracy { get; private set; }
        public float VerticalAccuracyMeters { get => m_dVerticalAccuracy; set { m_dVerticalAccuracy = value; HasVerticalAccuracy = true; } }
    }

    public class GpsSatellite : Java.Lang.Object
    {
        private readonly bool m_bUsedInFix;
        public GpsSatellite(int nPrn, float dAzimuth, float dElevation, float dSnr, bool bUsedInFix)
        {
            Prn = nPrn; Azimuth = dAzimuth; Elevation = dElevation; Snr = dSnr; m_bUsedInFix = bUsedInFix;
        }
        public int Prn { get; }
        public float Azimuth { get; }
        public float Elevation { get; }
        public float Snr { get; }
        public bool UsedInFix() => m_bUsedInFix;
    }

    public class GpsStatus : Java.Lang.Object
    {
        public interface IListener { void OnGpsStatusChanged(GpsEvent e); }
        public interface INmeaListener { void OnNmeaReceived(long timestamp, string nmea); }
        internal GpsStatus(IEnumerable<GpsSatellite> aSatellites) { Satellites = new Java.Lang.ListIterable(aSatellites); }
        public Java.Lang.IIterable Satellites { get; }
    }

    public static class GpsStatusExtensions
    {
        /// <summary>The satellites of GpsStatus.Satellites as a .NET sequence.</summary>
        public static IEnumerable<GpsSatellite> ToEnumerable(this Java.Lang.IIterable oSatellites)
        {
            for (Java.Util.IIterator i = oSatellites.Iterator(); i.HasNext;) yield return (GpsSatellite)i.Next();
        }
    }

    /// <summary>Providers are enabled; what is fed to a provider goes to its listeners on the main looper.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        private readonly object m_oLock = new object();
        private readonly List<(string, ILocationListener)> m_aListeners = new List<(string, ILocationListener)>();
        private readonly List<GpsStatus.IListener> m_aStatusListeners = new List<GpsStatus.IListener>();
        private readonly List<GpsStatus.INmeaListener> m_aNmeaListeners = new List<GpsStatus.INmeaListener>();
        private readonly HashSet<string> m_aDisabled = new HashSet<string>();
        private List<GpsSatellite> m_aSatellites = new List<GpsSatellite>();

        public bool IsProviderEnabled(string szProvider) { lock (m_oLock) return !m_aDisabled.Contains(szProvider); }

        /// <summary>
        /// Listeners are always called on the main looper, and nMinTime and dMinDistance are
        /// ignored. Android calls back on the requesting thread's looper and throttles updates by
        /// those two values.
        /// </summary>
        public void RequestLocationUpdates(string szProvider, long nMinTime, float dMinDistance, ILocationListener oListener)
        {
            lock (m_oLock) { m_aListeners.RemoveAll(o => o.Item2 == oListener && o.Item1 == szProvider); m_aListeners.Add((szProvider, oListener)); }
        }
        public void RemoveUpdates(ILocationListener oListener) { lock (m_oLock) m_aListeners.RemoveAll(o => o.Item2 == oListener); }
        public bool AddGpsStatusListener(GpsStatus.IListener oListener) { lock (m_oLock) { if (!m_aStatusListeners.Contains(oListener)) m_aStatusListeners.Add(oListener); } return true; }
        public void RemoveGpsStatusListener(GpsStatus.IListener oListener) { lock (m_oLock) m_aStatusListeners.Remove(oListener); }
        public bool AddNmeaListener(GpsStatus.INmeaListener oListener) { lock (m_oLock) { if (!m_aNmeaListeners.Contains(oListener)) m_aNmeaListeners.Add(oListener); } return true; }
        public void RemoveNmeaListener(GpsStatus.INmeaListener oListener) { lock (m_oLock) m_aNmeaListeners.Remove(oListener); }
        /// <summary>
        /// The argument is ignored and a new status is returned on each call. Android refills and
        /// returns the status passed in when it is not null.
        /// </summary>
        public GpsStatus GetGpsStatus(GpsStatus oStatus) { lock (m_oLock) return new GpsStatus(m_aSatellites); }

        /// <summary>Turns a provider on or off, telling its listeners.</summary>
        public void SetTestProviderEnabled(string szProvider, bool bEnabled)
        {
            List<ILocationListener> aListeners;
            lock (m_oLock)
            {
                if (bEnabled) m_aDisabled.Remove(szProvider); else m_aDisabled.Add(szProvider);
                aListeners = m_aListeners.Where(o => o.Item1 == szProvider).Select(o => o.Item2).ToList();
            }
            foreach (ILocationListener o in aListeners) Looper.MainLooper.Post(() => { if (bEnabled) o.OnProviderEnabled(szProvider); else o.OnProviderDisabled(szProvider); });
        }

        /// <summary>A fix of the provider: given to each of its listeners.</summary>
        public void SetTestProviderLocation(string szProvider, Location oLocation)
        {
            List<ILocationListener> aListeners;
            // Any provider name is accepted. Android requires the provider to have been added as a
            // test provider and throws IllegalArgumentException otherwise.
            lock (m_oLock) aListeners = m_aListeners.Where(o => o.Item1 == szProvider && !m_aDisabled.Contains(szProvider)).Select(o => o.Item2).ToList();
            foreach (ILocationListener o in aListeners) Looper.MainLooper.Post(() => o.OnLocationChanged(oLocation));
        }

        /// <summary>The satellites the GPS engine sees now: a SatelliteStatus event to each status listener.</summary>
        public void SetTestSatellites(IEnumerable<GpsSatellite> aSatellites)
        {
            List<GpsStatus.IListener> aListeners;
            lock (m_oLock) { m_aSatellites = aSatellites.ToList(); aListeners = m_aStatusListeners.ToList(); }
            foreach (GpsStatus.IListener o in aListeners) Looper.MainLooper.Post(() => o.OnGpsStatusChanged(GpsEvent.SatelliteStatus));
        }

        /// <summary>An NMEA sentence of the GPS engine: given to each NMEA listener.</summary>
        public void SetTestNmea(long nTimestamp, string szNmea)
        {
            List<GpsStatus.INmeaListener> aListeners;
            lock (m_oLock) aListeners = m_aNmeaListeners.ToList();
            foreach (GpsStatus.INmeaListener o in aListeners) Looper.MainLooper.Post(() => o.OnNmeaReceived(nTimestamp, szNmea));
        }
    }
}

namespace Android.Bluetooth
{
    /// <summary>
    /// An RFCOMM socket to a paired device: Connect opens a TCP connection to the device's
    /// endpoint, whose stream is then both InputStream and OutputStream. Close ends it, which
    /// breaks a read blocked on it, as on Android.
    /// </summary>
    public class BluetoothSocket : Java.Lang.Object
    {
        private readonly BluetoothDevice m_oDevice;
        private System.Net.Sockets.TcpClient m_oClient;
        internal BluetoothSocket(BluetoothDevice oDevice) { m_oDevice = oDevice; }
        public System.IO.Stream InputStream { get; private set; }
        public System.IO.Stream OutputStream { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>A device that is not paired, or whose endpoint does not answer within 10 s, fails as on Android.</summary>
        public void Connect()
        {
            System.Net.Sockets.TcpClient oClient = new System.Net.Sockets.TcpClient();
            try
            {
                string szEndpoint = m_oDevice.Endpoint ?? throw new InvalidOperationException("not paired");
                int nColon = szEndpoint.LastIndexOf(':');
                if (!oClient.ConnectAsync(szEndpoint.Substring(0, nColon), int.Parse(szEndpoint.Substring(nColon + 1))).Wait(10000))
                    throw new TimeoutException();
            }
            catch (Exception)
            {
                oClient.Dispose();
                throw new Java.IO.IOException("read failed, socket might closed or timeout");
            }
            m_oClient = oClient;
            InputStream = OutputStream = oClient.GetStream();
            IsConnected = true;
        }
        public void Close()
        {
            IsConnected = false;
            m_oClient?.Dispose();
        }
    }

    public class BluetoothServerSocket : Java.Lang.Object
    {
        /// <summary>No device connects on this host: the wait times out.</summary>
        public BluetoothSocket Accept(int nTimeout)
        {
            System.Threading.Thread.Sleep(nTimeout);
            throw new Java.IO.IOException("Try again");
        }
        public void Close() { }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string szName, string szAddress) { Name = szName; Address = szAddress; }
        internal BluetoothDevice(string szName, string szAddress, string szEndpoint) : this(szName, szAddress) { Endpoint = szEndpoint; }
        public string Name { get; }
        public string Address { get; }
        /// <summary>HOST:PORT of a paired device; null for any other.</summary>
        internal string Endpoint { get; }
        /// <summary>
        /// The UUID is ignored, so every socket goes to the device's endpoint, with none of the
        /// service lookup that Android makes.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID oUuid) => new BluetoothSocket(this);
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID oUuid) => new BluetoothSocket(this);
    }

    /// <summary>An enabled adapter; its paired devices are read from bluetooth/paired_devices.txt each time they are asked for.</summary>
    public class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();
        public bool IsEnabled => true;
        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                string szFile = System.IO.Path.Combine(Android.OS.Environment.Folder("bluetooth").AbsolutePath, "paired_devices.txt");
                List<BluetoothDevice> aDevices = new List<BluetoothDevice>();
                foreach (string szLine in System.IO.File.Exists(szFile) ? System.IO.File.ReadAllLines(szFile) : new string[0])
                {
                    string[] a = szLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length >= 3)
                        aDevices.Add(new BluetoothDevice(string.Join(" ", a.Take(a.Length - 2)), a[a.Length - 2], a[a.Length - 1]));
                }
                return aDevices;
            }
        }
        public bool CancelDiscovery() => true;
        /// <summary>
        /// The address is not checked. Android throws IllegalArgumentException for a malformed one.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string szAddress) => BondedDevices.FirstOrDefault(o => o.Address == szAddress) ?? new BluetoothDevice(null, szAddress);
        public BluetoothServerSocket ListenUsingInsecureRfcommWithServiceRecord(string szName, Java.Util.UUID oUuid) => new BluetoothServerSocket();
    }
}

namespace Android.Hardware.Camera2.Params
{
    /// <summary>The camera's output sizes: 4:3 JPEG stills up to 4000x3000, preview sizes up to 1920x1080.</summary>
    public class StreamConfigurationMap : Java.Lang.Object
    {
        private static Android.Util.Size[] Sizes(params int[] a) => Enumerable.Range(0, a.Length / 2).Select(i => new Android.Util.Size(a[2 * i], a[2 * i + 1])).ToArray();
        public Android.Util.Size[] GetOutputSizes(int nFormat) => nFormat == (int)Android.Media.ImageFormatType.Jpeg ? Sizes(4000, 3000, 2592, 1944, 1920, 1440, 1280, 960, 640, 480) : new Android.Util.Size[0];
        public Android.Util.Size[] GetOutputSizes(Java.Lang.Class oClass) => Sizes(1920, 1080, 1440, 1080, 1280, 960, 1280, 720, 640, 480);
    }
}

namespace Android.Hardware.Camera2
{
    public enum CameraError { CameraInUse = 1, MaxCamerasInUse = 2, CameraDisabled = 3, CameraDevice = 4, CameraService = 5 }
    public enum CameraTemplate { Preview = 1, StillCapture = 2 }

    public class CameraAccessException : Java.Lang.Exception
    {
        public CameraAccessException(string szMessage) : base(szMessage) { }
    }

    /// <summary>One camera, "0": it faces back, its sensor is turned 90 degrees, it has a flash.</summary>
    public class CameraManager : Java.Lang.Object
    {
        public string[] GetCameraIdList() => new[] { "0" };
        public CameraCharacteristics GetCameraCharacteristics(string szCameraId)
        {
            // Android throws IllegalArgumentException for an unknown camera ID, not
            // CameraAccessException.
            if (szCameraId != "0") throw new CameraAccessException("Unknown camera ID " + szCameraId);
            CameraCharacteristics o = new CameraCharacteristics();
            o.Set(CameraCharacteristics.LensFacing, new Java.Lang.Integer(1));
            o.Set(CameraCharacteristics.ScalerStreamConfigurationMap, new Params.StreamConfigurationMap());
            o.Set(CameraCharacteristics.SensorOrientation, new Java.Lang.Integer(90));
            o.Set(CameraCharacteristics.FlashInfoAvailable, new Java.Lang.Boolean(true));
            return o;
        }
        /// <summary>Opens the camera: the callback is told on the handler.</summary>
        public void OpenCamera(string szCameraId, CameraDevice.StateCallback oCallback, Handler oHandler)
        {
            // For an unknown ID Android throws IllegalArgumentException here too. No permission
            // check is made, where Android throws SecurityException without the camera permission.
            if (szCameraId != "0") throw new CameraAccessException("Unknown camera ID " + szCameraId);
            CameraDevice oDevice = new CameraDevice();
            CameraDevice.Post(oHandler, () => oCallback.OnOpened(oDevice));
        }
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        public class Key : Java.Lang.Object { internal Key(string szName) { Name = szName; } public string Name { get; } }
        public static Key LensFacing { get; } = new Key("android.lens.facing");
        public static Key ScalerStreamConfigurationMap { get; } = new Key("android.scaler.streamConfigurationMap");
        public static Key SensorOrientation { get; } = new Key("android.sensor.orientation");
        public static Key FlashInfoAvailable { get; } = new Key("android.flash.info.available");
        private readonly Dictionary<string, Java.Lang.Object> m_aValues = new Dictionary<string, Java.Lang.Object>();
        internal void Set(Key oKey, Java.Lang.Object oValue) => m_aValues[oKey.Name] = oValue;
        public Java.Lang.Object Get(Key oKey) => m_aValues.TryGetValue(oKey.Name, out Java.Lang.Object o) ? o : null;
    }

    public class CameraDevice : Java.Lang.Object
    {
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);
            public abstract void OnDisconnected(CameraDevice camera);
            public abstract void OnError(CameraDevice camera, CameraError error);
        }
        internal bool IsClosed { get; private set; }
        /// <summary>Runs the callback on the handler, else on the calling thread's looper, else on the main looper, as Camera2 does.</summary>
        internal static void Post(Handler oHandler, Action oAction)
        {
            if (oHandler != null) oHandler.Post(oAction);
            else new Handler(Looper.MyLooper() ?? Looper.MainLooper).Post(oAction);
        }
        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate eTemplate) => new CaptureRequest.Builder(eTemplate);
        /// <summary>A session for the outputs: configured at once (the callback is told on the handler).</summary>
        public void CreateCaptureSession(IList<Android.Views.Surface> aOutputs, CameraCaptureSession.StateCallback oCallback, Handler oHandler)
        {
            if (IsClosed) throw new CameraAccessException("CAMERA_DISCONNECTED");
            CameraCaptureSession oSession = new CameraCaptureSession(this);
            Post(oHandler, () => oCallback.OnConfigured(oSession));
        }
        public void Close() => IsClosed = true;
    }

    /// <summary>
    /// The capture session. A capture completes at once: autofocus is locked when triggered and the
    /// exposure has converged; a request with an ImageReader's surface gets a blank JPEG frame of the
    /// reader's size. A repeating request shows the blank preview and reports no frames.
    /// </summary>
    public class CameraCaptureSession : Java.Lang.Object
    {
        private readonly CameraDevice m_oDevice;
        private bool m_bClosed;
        internal CameraCaptureSession(CameraDevice oDevice) { m_oDevice = oDevice; }
        public CaptureRequest RepeatingRequest { get; private set; }
        public int Capture(CaptureRequest oRequest, CaptureCallback oListener, Handler oHandler)
        {
            if (m_bClosed || m_oDevice.IsClosed) throw new CameraAccessException("CAMERA_DISCONNECTED");
            int nAfTrigger = oRequest.GetInt(CaptureRequest.ControlAfTrigger);
            TotalCaptureResult oResult = new TotalCaptureResult();
            oResult.Set(CaptureResult.ControlAfState, new Java.Lang.Integer(nAfTrigger == 1 ? 4 : nAfTrigger == 2 ? 0 : 2));
            oResult.Set(CaptureResult.ControlAeState, new Java.Lang.Integer(2));
            foreach (Android.Media.ImageReader oReader in oRequest.m_aTargets.Select(o => o.Reader).Where(o => o != null)) oReader.Capture();
            if (oListener != null) CameraDevice.Post(oHandler, () => oListener.OnCaptureCompleted(this, oRequest, oResult));
            return 0;
        }
        public int SetRepeatingRequest(CaptureRequest oRequest, CaptureCallback oListener, Handler oHandler)
        {
            if (m_bClosed || m_oDevice.IsClosed) throw new CameraAccessException("CAMERA_DISCONNECTED");
            RepeatingRequest = oRequest;
            return 0;
        }
        public void StopRepeating() => RepeatingRequest = null;
        public void Close() => m_bClosed = true;
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);
            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }
        public abstract class CaptureCallback : Java.Lang.Object
        {
            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result) { }
            public virtual void OnCaptureProgressed(CameraCaptureSession session, CaptureRequest request, CaptureResult partialResult) { }
        }
    }

    public class CaptureRequest : Java.Lang.Object
    {
        public class Key : Java.Lang.Object { internal Key(string szName) { Name = szName; } public string Name { get; } }
        public static Key ControlAfMode { get; } = new Key("android.control.afMode");
        public static Key ControlAfTrigger { get; } = new Key("android.control.afTrigger");
        public static Key ControlAeMode { get; } = new Key("android.control.aeMode");
        public static Key ControlAePrecaptureTrigger { get; } = new Key("android.control.aePrecaptureTrigger");
        public static Key JpegOrientation { get; } = new Key("android.jpeg.orientation");
        internal readonly Dictionary<string, Java.Lang.Object> m_aValues = new Dictionary<string, Java.Lang.Object>();
        internal readonly List<Android.Views.Surface> m_aTargets = new List<Android.Views.Surface>();
        public CameraTemplate Template { get; private set; }
        internal int GetInt(Key oKey) => m_aValues.TryGetValue(oKey.Name, out Java.Lang.Object o) && o is Java.Lang.Integer n ? n.IntValue() : 0;
        /// <summary>A request's settings and targets; each Build gives a request of them as they are then.</summary>
        public class Builder : Java.Lang.Object
        {
            private readonly CaptureRequest m_o = new CaptureRequest();
            internal Builder(CameraTemplate eTemplate) { m_o.Template = eTemplate; }
            public void AddTarget(Android.Views.Surface oSurface) => m_o.m_aTargets.Add(oSurface);
            public void Set(Key oKey, Java.Lang.Object oValue) => m_o.m_aValues[oKey.Name] = oValue;
            public CaptureRequest Build()
            {
                CaptureRequest o = new CaptureRequest { Template = m_o.Template };
                foreach (KeyValuePair<string, Java.Lang.Object> oValue in m_o.m_aValues) o.m_aValues[oValue.Key] = oValue.Value;
                o.m_aTargets.AddRange(m_o.m_aTargets);
                return o;
            }
        }
    }

    public class CaptureResult : Java.Lang.Object
    {
        public class Key : Java.Lang.Object { internal Key(string szName) { Name = szName; } public string Name { get; } }
        public static Key ControlAeState { get; } = new Key("android.control.aeState");
        public static Key ControlAfState { get; } = new Key("android.control.afState");
        private readonly Dictionary<string, Java.Lang.Object> m_aValues = new Dictionary<string, Java.Lang.Object>();
        internal void Set(Key oKey, Java.Lang.Object oValue) => m_aValues[oKey.Name] = oValue;
        public Java.Lang.Object Get(Key oKey) => m_aValues.TryGetValue(oKey.Name, out Java.Lang.Object o) ? o : null;
    }

    public class TotalCaptureResult : CaptureResult { }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }

    public class AudioAttributes : Java.Lang.Object
    {
        public Stream LegacyStreamType { get; private set; }
        public class Builder : Java.Lang.Object
        {
            private readonly AudioAttributes m_o = new AudioAttributes();
            public Builder SetLegacyStreamType(Stream e) { m_o.LegacyStreamType = e; return this; }
            public AudioAttributes Build() => m_o;
        }
    }

    /// <summary>A player of a raw resource; this host has no audio output, so playing ends at once.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        private MediaPlayer(int nResId) { ResourceId = nResId; }
        public int ResourceId { get; }
        public AudioAttributes AudioAttributes { get; private set; }
        public bool IsPlaying => false;
        public int CurrentPosition { get; private set; }
        public static MediaPlayer Create(Context oContext, int nResId) => new MediaPlayer(nResId);
        public void SetAudioAttributes(AudioAttributes o) => AudioAttributes = o;
        public void Start() { }
        public void Pause() { }
        public void SeekTo(int nMsec) => CurrentPosition = nMsec;
    }

    /// <summary>EXIF tags of a JPEG file; a file without them gives the default.</summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        private readonly string m_szPath;
        public ExifInterface(string szPath) { m_szPath = szPath; }
        /// <summary>
        /// This always gives the default, whatever the file holds. Android reads the tag from the
        /// file.
        /// </summary>
        public int GetAttributeInt(string szTag, int nDefault) => nDefault;
    }

    public class Image : Java.Lang.Object
    {
        public class Plane : Java.Lang.Object
        {
            public Plane(byte[] aData) { Buffer = new Java.Nio.ByteBuffer(aData); }
            public Java.Nio.ByteBuffer Buffer { get; }
        }
        private readonly Plane[] m_aPlanes;
        public Image(params Plane[] aPlanes) { m_aPlanes = aPlanes; }
        public Plane[] GetPlanes() => m_aPlanes;
        public void Close() { }
    }

    public enum ImageFormatType { Jpeg = 256 }

    /// <summary>The images a camera captures into the reader's surface, JPEG frames of the reader's size; the listener is told of each on its handler.</summary>
    public class ImageReader : Java.Lang.Object
    {
        public interface IOnImageAvailableListener { void OnImageAvailable(ImageReader reader); }
        private readonly Queue<Image> m_aImages = new Queue<Image>();
        private IOnImageAvailableListener m_oListener;
        private Handler m_oHandler;
        private ImageReader(int nWidth, int nHeight) { Width = nWidth; Height = nHeight; Surface = new Android.Views.Surface(null) { Reader = this }; }
        public int Width { get; }
        public int Height { get; }
        public Android.Views.Surface Surface { get; }
        /// <summary>
        /// The format and nMaxImages are ignored, so images queue without limit. Android throws
        /// IllegalStateException once more than nMaxImages are acquired and not closed.
        /// </summary>
        public static ImageReader NewInstance(int nWidth, int nHeight, ImageFormatType eFormat, int nMaxImages) => new ImageReader(nWidth, nHeight);
        public void SetOnImageAvailableListener(IOnImageAvailableListener oListener, Handler oHandler)
        {
            m_oListener = oListener;
            m_oHandler = oHandler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper);
        }
        public Image AcquireNextImage() { lock (m_aImages) return m_aImages.Count > 0 ? m_aImages.Dequeue() : null; }
        public void Close() { lock (m_aImages) m_aImages.Clear(); }

        /// <summary>A blank (black) frame of the reader's size, as a JPEG, for a still capture.</summary>
        internal void Capture()
        {
            byte[] aJpeg;
            using (SkiaSharp.SKBitmap oFrame = new SkiaSharp.SKBitmap(Width, Height))
            {
                oFrame.Erase(SkiaSharp.SKColors.Black);
                using (SkiaSharp.SKData oData = oFrame.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 95)) aJpeg = oData.ToArray();
            }
            lock (m_aImages) m_aImages.Enqueue(new Image(new Image.Plane(aJpeg)));
            IOnImageAvailableListener oListener = m_oListener;
            if (oListener != null) m_oHandler.Post(() => oListener.OnImageAvailable(this));
        }
    }

    public class SoundPool : Java.Lang.Object { }
}

namespace Android.Net
{
    public enum NetCapability { Internet = 12 }
    public enum TransportType { Cellular = 0, Wifi = 1 }

    public class Uri : Java.Lang.Object, IParcelable
    {
        private readonly System.Uri m_oUri;
        private readonly string m_sz;
        private Uri(string sz) { m_sz = sz; System.Uri.TryCreate(sz, UriKind.RelativeOrAbsolute, out m_oUri); }
        public static Uri Parse(string sz) => new Uri(sz);
        public static Uri FromFile(Java.IO.File oFile) => new Uri("file://" + oFile.AbsolutePath);
        public bool IsAbsolute => m_oUri != null && m_oUri.IsAbsoluteUri;
        public string Scheme => IsAbsolute ? m_oUri.Scheme : null;
        public string Authority => IsAbsolute ? m_oUri.Authority : null;
        public string Path => IsAbsolute ? System.Uri.UnescapeDataString(m_oUri.AbsolutePath) : m_sz;
        public override string ToString() => m_sz;
    }

    public class Network : Java.Lang.Object { }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => true;
    }

    public class NetworkRequest : Java.Lang.Object
    {
        public List<NetCapability> Capabilities { get; } = new List<NetCapability>();
        public List<TransportType> Transports { get; } = new List<TransportType>();
        public class Builder : Java.Lang.Object
        {
            private readonly NetworkRequest m_o = new NetworkRequest();
            public Builder AddCapability(NetCapability e) { m_o.Capabilities.Add(e); return this; }
            public Builder AddTransportType(TransportType e) { m_o.Transports.Add(e); return this; }
            public NetworkRequest Build() => m_o;
        }
    }

    /// <summary>One connected network; a request for a network is answered with it.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
        private readonly Network m_oNetwork = new Network();
        public NetworkInfo ActiveNetworkInfo { get; } = new NetworkInfo();
        public Network BoundNetwork { get; private set; }
        public bool BindProcessToNetwork(Network oNetwork) { BoundNetwork = oNetwork; return true; }
        private readonly HashSet<NetworkCallback> m_aCallbacks = new HashSet<NetworkCallback>();
        public void RequestNetwork(NetworkRequest oRequest, NetworkCallback oCallback)
        {
            lock (m_aCallbacks) m_aCallbacks.Add(oCallback);
            Looper.MainLooper.Post(() => { lock (m_aCallbacks) if (!m_aCallbacks.Contains(oCallback)) return; oCallback.OnAvailable(m_oNetwork); });
        }
        /// <summary>
        /// An unknown callback is ignored here. Android throws IllegalArgumentException for a
        /// callback that is not registered.
        /// </summary>
        public void UnregisterNetworkCallback(NetworkCallback oCallback) { lock (m_aCallbacks) m_aCallbacks.Remove(oCallback); }
        public class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnAvailable(Network network) { }
        }
    }
}
