using System;
using System.IO;
using System.Net;
using Belnevex.MiriZo.Sentinel;
using Belnevex.MiriZo.Sentinel.ServiceSettings;
using Belnevex.MiriZo.Sentinel.Shared;
using Xunit;

namespace Belnevex.Tests
{
    public class ServiceSettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheXmlFileWithSecretsProtected()
        {
            var saved = new AppSettingsProvider
            {
                PortalUsername = "sentinel-user",
                PortalPassword = "portal-secret".ToSecureString(),
                UseWebProxy = true,
                ProxyUrl = "http://127.0.0.1:3128",
                ProxyAuthenticationRequired = true,
                ProxyUsername = "proxy-user",
                ProxyPassword = "proxy-secret".ToSecureString()
            };
            saved.Save();

            var file = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Parameters" + @"\BelnevexServiceParams.xml");
            Assert.DoesNotContain("secret", file);
            Assert.DoesNotContain("sentinel-user", file);

            var read = new AppSettingsProvider();
            Assert.Equal("sentinel-user", read.PortalUsername);
            Assert.Equal("portal-secret", read.PortalPassword.ToInsecureString());
            Assert.True(read.UseWebProxy && read.ProxyAuthenticationRequired);
            Assert.Equal("http://127.0.0.1:3128", read.ProxyUrl);
            Assert.Equal("proxy-user", read.ProxyUsername);
            Assert.Equal("proxy-secret", read.ProxyPassword.ToInsecureString());
        }

        [Fact]
        public void CurrentProxyFollowsTheSettings()
        {
            var password = "pw".ToSecureString();

            var withLogin = (WebProxy)Methods.GetCurrentProxy(true, "http://127.0.0.1:3128", true, "proxy-user", password);
            Assert.Equal(new Uri("http://127.0.0.1:3128"), withLogin.Address);
            Assert.Equal("proxy-user", ((NetworkCredential)withLogin.Credentials).UserName);

            var noUsername = (WebProxy)Methods.GetCurrentProxy(true, "http://127.0.0.1:3128", true, " ", password);
            Assert.Same(CredentialCache.DefaultNetworkCredentials, noUsername.Credentials);

            Assert.Same(WebRequest.DefaultWebProxy, Methods.GetCurrentProxy(false, "http://127.0.0.1:3128", true, "proxy-user", password));
            Assert.Same(WebRequest.DefaultWebProxy, Methods.GetCurrentProxy(true, "http://bad url", false, null, password));
            Assert.Same(WebRequest.DefaultWebProxy, Methods.GetCurrentProxy(true, "proxy.corp", false, null, password));
        }
    }
}
