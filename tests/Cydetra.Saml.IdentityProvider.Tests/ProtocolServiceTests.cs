/*
 * Covers three small protocol services. The first is SamlArtifactService: an artifact round trip
 * and the refusal of malformed artifacts. The second is SamlEndpointService: choosing an ACS by
 * URL, binding, index or default, and raising ArgumentException when nothing matches or the hints
 * conflict. The third is SamlTimeComparer, at its tolerance boundaries.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.IdentityProvider.Tests
{
    /// <summary>
    /// The small protocol services: artifacts, endpoint selection, time tolerance.
    /// </summary>
    public class ProtocolServiceTests
    {
        private const string Redirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        private const string Post = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
        private const string Artifact = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";
        private const string Paos = "urn:oasis:names:tc:SAML:2.0:bindings:PAOS";

        [Fact]
        public void ArtifactParsesBackToItsIndexAndSourceId()
        {
            var service = new SamlArtifactService();

            // Index 300 is 0x012C, hence bytes 0x01 and 0x2C after the type code.
            var artifact = service.CreateArtifact("https://idp.example", 300);
            var parsed = service.ParseArtifact(artifact);

            // Type code 0x0004, then index 300 big-endian.
            Assert.Equal(new byte[] { 0x00, 0x04, 0x01, 0x2C }, Convert.FromBase64String(artifact)[..4]);
            Assert.Equal(300, parsed.EndpointIndex);
            // SourceId is the SHA-1 of the UTF-8 entity ID.
            Assert.Equal(SHA1.HashData(Encoding.UTF8.GetBytes("https://idp.example")), parsed.SourceId);
            // Two artifacts made from the same entity and index differ, so part of each artifact
            // varies per call.
            Assert.NotEqual(artifact, service.CreateArtifact("https://idp.example", 300));
        }

        [Theory]
        [InlineData("not base64!")]
        [InlineData("AAQAAA==")] // type 0x0004 but 4 bytes long
        [InlineData("AAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")] // 44 bytes of type 0x0001
        public void MalformedArtifactIsRefused(string artifact)
        {
            Assert.Throws<FormatException>(() => new SamlArtifactService().ParseArtifact(artifact));
        }

        /// <summary>
        /// The list has two defaults: PAOS at index 0 and Redirect at index 3. Indexes 1 and 2
        /// share a URL and differ only by binding.
        /// </summary>
        private static List<Service> Acs() => new()
        {
            new Service { Index = 0, Binding = Paos, Location = "https://sp.example/ecp", IsDefault = true },
            new Service { Index = 1, Binding = Post, Location = "https://sp.example/acs" },
            new Service { Index = 2, Binding = Artifact, Location = "https://sp.example/acs" },
            new Service { Index = 3, Binding = Redirect, Location = "https://sp.example/redirect", IsDefault = true },
        };

        /// <summary>
        /// Row by row: URL plus Artifact picks 2. An upper-case host still matches the URL, and
        /// with no binding the POST entry 1 wins. Index 2 picks 2. Post picks 1. With no hints the
        /// PAOS default is passed over, so the Redirect default 3 is chosen.
        /// </summary>
        [Theory]
        [InlineData("https://sp.example/acs", Artifact, null, 2)]
        [InlineData("https://SP.example/acs", null, null, 1)]
        [InlineData(null, null, 2, 2)]
        [InlineData(null, Post, null, 1)]
        [InlineData(null, null, null, 3)]
        public void AcsIsChosenByUrlBindingIndexOrDefault(string? url, string? binding, int? index, int expected)
        {
            var acs = new SamlEndpointService().GetAcsEndpoint(Acs(), url == null ? null : new Uri(url), binding, index);

            Assert.Equal(expected, acs.Index);
        }

        [Fact]
        public void WithoutADefaultTheFirstSupportedAcsIsChosen()
        {
            var services = Acs();
            // The only default left is the PAOS one, and the expected result 1 is the first
            // supported entry in list order.
            services[3].IsDefault = false;

            Assert.Equal(1, new SamlEndpointService().GetAcsEndpoint(services, null, null).Index);
        }

        [Theory]
        [InlineData("https://sp.example/other", null, null)]
        [InlineData("https://sp.example/ecp", null, null)] // only with an unsupported binding
        [InlineData(null, null, 9)]
        [InlineData("https://sp.example/acs", null, 1)] // URL and index together
        public void AcsThatMatchesNothingOrConflictingHintsAreArgumentErrors(string? url, string? binding, int? index)
        {
            // The rows are: a URL matching nothing, a URL matching only the PAOS entry, an absent
            // index 9, and a URL plus index. The last fails even though index 1 does sit at that
            // URL.
            Assert.Throws<ArgumentException>(() =>
                new SamlEndpointService().GetAcsEndpoint(Acs(), url == null ? null : new Uri(url), binding, index));
        }

        [Fact]
        public void TimesWithinTheToleranceAreNeitherBeforeNorAfter()
        {
            var comparer = new SamlTimeComparer();
            var now = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

            // A difference of exactly the tolerance does not count, one second more does, and with
            // tolerance 0 even 1 ms counts, so the comparison is strict and not rounded to
            // seconds.
            Assert.False(comparer.IsAfter(now.AddSeconds(5), now, 5));
            Assert.True(comparer.IsAfter(now.AddSeconds(6), now, 5));
            Assert.False(comparer.IsBefore(now.AddSeconds(-5), now, 5));
            Assert.True(comparer.IsBefore(now.AddSeconds(-6), now, 5));
            Assert.True(comparer.IsAfter(now.AddMilliseconds(1), now, 0));
        }
    }
}
