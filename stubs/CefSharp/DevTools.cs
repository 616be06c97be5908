// Stand-in for CefSharp's DevTools client: each protocol call is printed and completes at once.
using System;
using System.Threading.Tasks;
using CefSharp.DevTools.Emulation;

namespace CefSharp.DevTools
{
    public class DevToolsClient : IDisposable
    {
        internal DevToolsClient(int identifier)
        {
            HeapProfiler = new HeapProfilerClient(identifier);
            Emulation = new EmulationClient(identifier);
            Network = new NetworkClient(identifier);
        }

        public HeapProfilerClient HeapProfiler { get; }
        public EmulationClient Emulation { get; }
        public NetworkClient Network { get; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Prints the method and completes at once, whereas CefSharp sends the call to the browser
        /// over the DevTools protocol and completes on the browser's reply.
        /// </summary>
        internal static Task Send(int identifier, string method)
        {
            PageConsole.Print($"[devtools {identifier}] {method}");
            return Task.CompletedTask;
        }
    }

    public class HeapProfilerClient
    {
        private readonly int _id;

        internal HeapProfilerClient(int identifier)
        {
            _id = identifier;
        }

        public Task EnableAsync() => DevToolsClient.Send(_id, "HeapProfiler.enable");
        public Task DisableAsync() => DevToolsClient.Send(_id, "HeapProfiler.disable");
        public Task CollectGarbageAsync() => DevToolsClient.Send(_id, "HeapProfiler.collectGarbage");
    }

    public class NetworkClient
    {
        private readonly int _id;

        internal NetworkClient(int identifier)
        {
            _id = identifier;
        }

        public Task SetUserAgentOverrideAsync(string userAgent) => DevToolsClient.Send(_id, "Network.setUserAgentOverride " + userAgent);
    }

    public class EmulationClient
    {
        private readonly int _id;

        internal EmulationClient(int identifier)
        {
            _id = identifier;
        }

        /// <summary>
        /// Only width, height and mobile are printed and the other arguments are ignored, whereas
        /// CefSharp sends them all as the method's parameters.
        /// </summary>
        public Task SetDeviceMetricsOverrideAsync(int width, int height, double deviceScaleFactor, bool mobile, double? scale = null, int? screenWidth = null, int? screenHeight = null, int? positionX = null, int? positionY = null, bool? dontSetVisibleSize = null, ScreenOrientation screenOrientation = null, Viewport viewport = null, DisplayFeature displayFeature = null, DevicePosture devicePosture = null, SetDeviceMetricsOverrideScrollbarType? scrollbarType = null, bool? screenOrientationLockEmulation = null)
        {
            return DevToolsClient.Send(_id, $"Emulation.setDeviceMetricsOverride {width}x{height}{(mobile ? " mobile" : "")}");
        }

        public Task ClearDeviceMetricsOverrideAsync() => DevToolsClient.Send(_id, "Emulation.clearDeviceMetricsOverride");
        public Task SetPageScaleFactorAsync(double pageScaleFactor) => DevToolsClient.Send(_id, "Emulation.setPageScaleFactor " + pageScaleFactor);
    }
}

namespace CefSharp.DevTools.Emulation
{
    public enum ScreenOrientationType { PortraitPrimary }
    public enum SetDeviceMetricsOverrideScrollbarType { }

    public class ScreenOrientation
    {
        public ScreenOrientationType Type { get; set; }
    }

    public class Viewport { }
    public class DisplayFeature { }
    public class DevicePosture { }
}
