using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Belnevex.MiriZo.Sentinel;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Helpers;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Local;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Logging;
using Belnevex.MiriZo.Sentinel.ServiceConfigurator.Models;
using Xunit;

namespace Belnevex.Tests
{
    public class ConfigHelperTests
    {
        static ConfigHelperTests()
        {
            // Mono keeps the event log in a folder only when told to; by default it drops every line.
            if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            }
        }

        private static ConfigHelper NewHelper(List<string> services, List<string> connections, List<List<EventEntry>> lists)
        {
            var helper = new ConfigHelper(new WindowsEventLogger("BelnevexService", null, null));
            helper.OnServiceStatusChanged += services.Add;
            helper.OnSentinelConnectionStatusChanged += connections.Add;
            helper.OnLogListChanged += lists.Add;
            return helper;
        }

        [Fact]
        public void ServiceManagerFailureShowsAsTheServiceStatus()
        {
            var services = new List<string>();
            var helper = NewHelper(services, new List<string>(), new List<List<EventEntry>>());

            helper.StartBelnevexService();
            helper.StopBelnevexService();

            // Mono has no service manager: the failure is reported, not thrown.
            Assert.NotEmpty(services);
            Assert.DoesNotContain(Constants.ServiceStatusRunning, services);
            Assert.DoesNotContain(Constants.ServiceStatusStopped, services);
        }

        [Fact]
        public void ConnectionStatusAndEventListFollowTheServiceLog()
        {
            var service = new EventLog("Application") { Source = "RepoAnalysisService" };
            service.WriteEntry("[Thread Id: 4] " + PortalConstants.ConnectingMessage);
            service.WriteEntry("[Thread Id: 4] " + PortalConstants.ConnectedMessage);
            var connections = new List<string>();
            var lists = new List<List<EventEntry>>();
            var helper = NewHelper(new List<string>(), connections, lists);

            helper.StartPeriodicRefresh();
            helper.StopPeriodicRefresh();
            Assert.Equal(Constants.SentinelStatusConnected, connections[connections.Count - 1]);
            Assert.Contains(PortalConstants.ConnectedMessage, lists[lists.Count - 1][0].Event);

            service.WriteEntry(PortalConstants.WarningPrefix + " portal busy");
            helper.ChangeLogRefreshStatus(false);
            var listsBefore = lists.Count;
            helper.StartPeriodicRefresh();
            helper.StopPeriodicRefresh();
            Assert.Equal(PortalConstants.WarningPrefix + " portal busy", connections[connections.Count - 1]);
            Assert.Equal(listsBefore, lists.Count);
        }
    }
}
