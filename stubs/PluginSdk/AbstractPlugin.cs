// Stand-in for the hub's plugin SDK and the HS4 hub: the base class of a plug-in. Connect stands
// the hub up in this process instead of connecting to a running one.
using System;
using System.Collections.Generic;
using HomeSeer.Jui.Views;
using HomeSeer.PluginSdk.Logging;

namespace HomeSeer.PluginSdk
{
    public abstract class AbstractPlugin
    {
        public abstract bool SupportsConfigDevice { get; }
        public abstract int AccessLevel { get; }
        public abstract string Id { get; }
        public abstract string Name { get; }
        protected abstract string SettingsFileName { get; }

        /// <summary>Settings pages shown by the hub.</summary>
        protected List<AbstractView> Settings { get; } = new List<AbstractView>();

        protected IHsController HomeSeerSystem { get; private set; }
        public PluginStatus Status { get; protected set; }
        public bool LogDebug { get; set; }

        protected abstract void Initialize();
        protected abstract void BeforeReturnStatus();
        protected abstract bool OnSettingChange(string pageId, AbstractView currentView, AbstractView changedView);
        public abstract string PostBackProc(string page, string data, string user, int userRights);

        /// <summary>
        /// Starts the stand-in hub (arguments <c>port=N</c>, default 80, and <c>devices=FILE</c>),
        /// initializes the plug-in, then serves the hub's web server until Ctrl+C or SIGTERM.
        /// </summary>
        public void Connect(string[] args)
        {
            var hub = new HubStandIn(AppDomain.CurrentDomain.BaseDirectory, args);
            HomeSeerSystem = hub;
            Initialize();
            BeforeReturnStatus();
            hub.WriteLog(ELogType.Info, "Plug-in status: " + Status, Name, Id);
            hub.Serve(this);
        }
    }
}
