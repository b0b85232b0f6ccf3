// Stand-in for the SNMP library, which NuGet does not serve here. It holds only the members
// App.Logging calls, shaped as it calls them, and does no protocol work: every request's
// GetResponse fails as an unanswered one would, so each caller takes its own "no SNMP reply" path.
using System;
using System.Collections.Generic;
using System.Net;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    public enum SnmpType
    {
        GetRequestPdu
    }

    /// <summary>
    /// Security level flags of a v3 request.
    /// </summary>
    [Flags]
    public enum Levels
    {
        None = 0,
        Authentication = 1,
        Privacy = 2,
        Reportable = 4
    }

    public interface ISnmpData
    {
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly string _text;

        public ObjectIdentifier(string text)
        {
            _text = text.TrimStart('.');
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly string _text;

        public OctetString(string text)
        {
            _text = text ?? "";
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id)
        {
            Id = id;
        }

        public ObjectIdentifier Id { get; private set; }

        public ISnmpData Data { get; private set; }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public interface ISnmpPdu
    {
        IList<Variable> Variables { get; }
    }

    public sealed class Scope
    {
        public ISnmpPdu Pdu { get; private set; }
    }

    public interface ISnmpMessage
    {
        Scope Scope { get; }
    }

    /// <summary>
    /// A request message: it keeps what it was built with and has no transport.
    /// </summary>
    public abstract class RequestMessage : ISnmpMessage
    {
        protected RequestMessage(VersionCode version, IList<Variable> variables)
        {
            Version = version;
            Variables = variables;
        }

        public VersionCode Version { get; private set; }

        public IList<Variable> Variables { get; private set; }

        public Scope Scope { get; private set; }

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            throw new TimeoutException("No SNMP transport in this stand-in: no answer from " + receiver + " within " + timeout + " ms.");
        }
    }

    public sealed class GetRequestMessage : RequestMessage
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, variables)
        {
        }

        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
            : base(version, variables)
        {
        }
    }

    public sealed class GetNextRequestMessage : RequestMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, variables)
        {
        }
    }

    public sealed class SetRequestMessage : RequestMessage
    {
        public SetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, variables)
        {
        }
    }

    public sealed class ReportMessage : ISnmpMessage
    {
        public Scope Scope { get; private set; }
    }

    public sealed class Discovery
    {
        public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            throw new TimeoutException("No SNMP transport in this stand-in: no discovery report from " + receiver + " within " + timeout + " ms.");
        }
    }

    public sealed class NumberGenerator
    {
        private readonly Random _random = new Random();
        private readonly int _min;
        private readonly int _max;

        public NumberGenerator(int min, int max)
        {
            _min = min;
            _max = max;
        }

        public int NextId
        {
            get { return _random.Next(_min, _max); }
        }
    }

    public sealed class Messenger
    {
        private readonly NumberGenerator _ids = new NumberGenerator(0, int.MaxValue);

        public static int MaxMessageSize
        {
            get { return 65507; }
        }

        public int NextMessageId
        {
            get { return _ids.NextId; }
        }

        public int NextRequestId
        {
            get { return _ids.NextId; }
        }

        public Discovery GetNextDiscovery(SnmpType type)
        {
            return new Discovery();
        }
    }
}

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
    }

    public interface IPrivacyProvider
    {
    }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase)
        {
        }
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase)
        {
        }
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth)
        {
        }
    }

    public sealed class DESPrivacyProvider : IPrivacyProvider
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
        }
    }

    public sealed class AESPrivacyProvider : IPrivacyProvider
    {
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
        }
    }
}
