// Stands in for the Zeroconf package's ZeroconfResolver, IZeroconfHost and IService, over real mDNS (Makaretu.Dns.Multicast).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>
    /// Only these four members are imitated; the package's IZeroconfHost also lists IPAddresses.
    /// </summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string Id { get; }
        string IPAddress { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    /// <summary>
    /// The package's IService also carries Port and Ttl; this stub keeps only Name and Properties.
    /// </summary>
    public interface IService
    {
        string Name { get; }
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }

    public static class ZeroconfResolver
    {
        static readonly TimeSpan DefaultScanTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Takes only protocol and scanTime, whereas the package's ResolveAsync also accepts
        /// retries, a retry delay, a per-host callback and a cancellation token; this stub sends
        /// each query once and never retries.
        /// </summary>
        public static Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime) => Resolve(new[] { protocol }, scanTime);

        public static Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols) => Resolve(protocols, DefaultScanTime);

        // Key: each service type answering the DNS-SD meta-query; values: the addresses that answered.
        public static async Task<ILookup<string, string>> BrowseDomainsAsync()
        {
            var answers = await Query(new DomainName[] { ServiceDiscovery.ServiceName }, DefaultScanTime);
            return answers.SelectMany(e => Records(e.Message).OfType<PTRRecord>()
                    .Where(p => p.Name == ServiceDiscovery.ServiceName)
                    .Select(p => (type: p.DomainName + ".", from: e.RemoteEndPoint.Address.ToString())))
                .Distinct().ToLookup(x => x.type, x => x.from);
        }

        // One host per advertised instance that has an A record, ordered by IP address.
        static async Task<IReadOnlyList<IZeroconfHost>> Resolve(IEnumerable<string> protocols, TimeSpan scanTime)
        {
            var types = protocols.Select(p => new DomainName(p.TrimEnd('.').EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? p.TrimEnd('.') : p.TrimEnd('.') + ".local")).Distinct().ToList();
            var records = (await Query(types, scanTime)).SelectMany(e => Records(e.Message)).Distinct().ToList();
            var hosts = new List<Host>();
            foreach (var ptr in records.OfType<PTRRecord>().Where(p => types.Contains(p.Name)).DistinctBy(p => p.DomainName))
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(s => s.Name == ptr.DomainName);
                var a = records.OfType<ARecord>().FirstOrDefault(r => srv != null && r.Name == srv.Target);
                if (a == null) continue;
                var properties = records.OfType<TXTRecord>().Where(t => t.Name == ptr.DomainName)
                    .Select(t => (IReadOnlyDictionary<string, string>)t.Strings.Select(s => s.Split('=', 2))
                        .DistinctBy(kv => kv[0]).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : ""))
                    .ToList();
                var type = ptr.Name + ".";
                var ip = a.Address.ToString();
                hosts.Add(new Host(ptr.DomainName.Labels[0], ip, ip, new Dictionary<string, IService> { [type] = new Service(type, properties) }));
            }
            return hosts.OrderBy(h => BinaryPrimitives.ReadUInt32BigEndian(System.Net.IPAddress.Parse(h.IPAddress).GetAddressBytes()))
                .ThenBy(h => h.DisplayName, StringComparer.Ordinal).ToList<IZeroconfHost>();
        }

        static IEnumerable<ResourceRecord> Records(Message m) => m.Answers.Concat(m.AdditionalRecords);

        // Sends one PTR query per name and collects every answer heard during scanTime.
        static async Task<List<MessageEventArgs>> Query(IEnumerable<DomainName> names, TimeSpan scanTime)
        {
            var answers = new List<MessageEventArgs>();
            using var mdns = new MulticastService();
            mdns.AnswerReceived += (s, e) => { lock (answers) answers.Add(e); };
            mdns.Start();
            foreach (var name in names) mdns.SendQuery(name, type: DnsType.PTR);
            await Task.Delay(scanTime);
            lock (answers) return answers.ToList();
        }

        sealed record Host(string DisplayName, string Id, string IPAddress, IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;

        sealed record Service(string Name, IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;
    }
}
