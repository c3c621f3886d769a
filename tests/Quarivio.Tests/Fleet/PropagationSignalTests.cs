/*
 * Round-trips PropagationSignal through FleetPeerMesh.Encode and Decode, and checks what is
 * refused. Signal builds a fresh signal stamped now, with a fingerprint whose Total equals its
 * bucket sum, 5 + 2 = 7. Encode throws InvalidDataException for a stale signal or one whose
 * numbers disagree, while Decode returns null for a damaged wire form.
 */
using System;
using System.Collections.Generic;
using Quarivio.Core.Fleet;
using Quarivio.Core.Protection;
using Xunit;

namespace Quarivio.Tests.Fleet
{
    public class PropagationSignalTests
    {
        private static PropagationSignal Signal() => new PropagationSignal
        {
            OriginDeviceId = "0123456789abcdef01234567",
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            AttackerVector = new[] { "ransomware", "proc:evil" },
            LocalFingerprint = new Fingerprint
            {
                Total = 7,
                Buckets = new Dictionary<string, int> { ["proc:explorer"] = 5, ["proc:svchost"] = 2 },
            },
        };

        [Fact]
        public void SignalEncodesAndDecodes()
        {
            // The signal is encoded and then decoded again, and every field that was set must
            // survive.
            PropagationSignal decoded = FleetPeerMesh.Decode(FleetPeerMesh.Encode(Signal()));

            Assert.NotNull(decoded);
            Assert.Equal("0123456789abcdef01234567", decoded.OriginDeviceId);
            Assert.Equal(new[] { "ransomware", "proc:evil" }, decoded.AttackerVector);
            Assert.Equal(7, decoded.LocalFingerprint.Total);
            Assert.Equal(5, decoded.LocalFingerprint.Buckets["proc:explorer"]);
            Assert.Equal(2, decoded.LocalFingerprint.Buckets["proc:svchost"]);
        }

        [Fact]
        public void StaleOrInconsistentSignalIsRefused()
        {
            var stale = Signal();
            // Moving the timestamp back 600 s makes the signal too old to encode.
            stale.Timestamp -= 600;
            Assert.Throws<System.IO.InvalidDataException>(() => FleetPeerMesh.Encode(stale));

            var wrongTotal = Signal();
            // A Total of 8 no longer matches the bucket sum of 7.
            wrongTotal.LocalFingerprint.Total = 8;
            Assert.Throws<System.IO.InvalidDataException>(() => FleetPeerMesh.Encode(wrongTotal));

            byte[] wire = FleetPeerMesh.Encode(Signal());
            // Dropping the last byte with wire[..^1] must make Decode return null rather than
            // throw.
            Assert.Null(FleetPeerMesh.Decode(wire[..^1]));
        }
    }
}
