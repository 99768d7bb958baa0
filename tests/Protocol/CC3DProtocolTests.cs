/*
 * Checks the CC3D wire formats in both directions. List commands encode to exact frames, and a
 * binary block splits them back into whole records. Board replies decode, and malformed ones are
 * refused. Firmware transfer frames are padded and checked. The field clipper keeps empty pen
 * groups, and the UFW2 signature verifier refuses keys outside its trust root.
 */
using System.IO;
using System.Security.Cryptography;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Tests.Protocol;

public class CC3DProtocolTests
{
    // Frame rule: [opcode][length = 2 + payload][payload, big-endian][zero pad when length is odd].
    [Fact]
    public void ListJobEncodesToTheWireFramesAndWalksBack()
    {
        CC3DListCommand[] job =
        [
            CC3DListProtocol.MarkSpeed(500),
            CC3DListProtocol.Jump2D(100, -2, 0),
            CC3DListProtocol.Mark2D(-100, 2, 2_000_000, 40),
            CC3DListProtocol.Delay(300),
            CC3DListProtocol.Nop(),
        ];
        byte[] wire = CC3DFrameCodec.ConcatFrames(job.Select(c => c.Frame).ToArray());

        // Traced: MarkSpeed(500) is opcode 01, length 4, payload 0x01F4; Mark2D's time of
        // 2,000,000 appears capped at 0x000FFFFF, Jump2D's time of 0 appears as 1, and Nop carries
        // only its opcode and length 2.
        Assert.Equal(Convert.FromHexString(
            "0104" + "01F4" +
            "260E" + "0064" + "FFFE" + "00000001" + "00000000" +
            "280E" + "FF9C" + "0002" + "000FFFFF" + "00000028" +
            "1304" + "012C" +
            "1102"), wire);

        var block = new CC3DListBinaryBlock(wire);
        Assert.Equal(job.Length, block.RecordCount);
        // A batch never splits a frame: 4 + 14 bytes fit in 20, the next 14 do not.
        Assert.Equal(wire[..18], block.CopyBatch(0, 10, 20, false, out int count));
        Assert.Equal(2, count);
    }

    // A group with no tracks passes a clip untouched, also when another group is cut at the field edge.
    [Fact]
    public void FieldClipKeepsAnEmptyPenGroupWhenAnotherGroupIsCut()
    {
        var cut = new TELVIBEXPenGroup { Tracks = [new LaserTrack { Points = [new Pnt(0, 0, 0), new Pnt(20, 0, 0)] }] };
        var empty = new TELVIBEXPenGroup { Tracks = [] };

        // The cut group's track runs from 0 to 20 against a field of 10, so it is clipped.
        var result = CC3DFieldClipper.Clip([cut, empty], 10);

        Assert.Equal(2, result.Groups.Count);
        // The untouched group comes back as the same instance, not a copy.
        Assert.Same(empty, result.Groups[1]);
    }

    [Fact]
    public void BoardRepliesDecodeAndMalformedOnesAreRejected()
    {
        var vm = CC3DListProtocol.DecodeVmStatus(Convert.FromHexString("93080005" + "0000012C"), 8);
        Assert.True(vm.Busy && vm.Waiting && !vm.HasError);
        // 0x0000012C is 300 µs.
        Assert.Equal(300u, vm.TimerMicroseconds);

        // Wrong reply opcode, a length byte beyond what arrived, a nonzero pad byte.
        Assert.Throws<CC3DProtocolException>(() => CC3DListProtocol.DecodeVmStatus(Convert.FromHexString("90080005" + "0000012C"), 8));
        Assert.Throws<CC3DProtocolException>(() => CC3DListProtocol.DecodeTaskStatus(Convert.FromHexString("90060003"), 4));
        Assert.Throws<CC3DProtocolException>(() => CC3DListProtocol.ValidateRecordFrame(Convert.FromHexString("1305" + "000102" + "07"), 1));
        // A capacity that is not whole 10000-record segments.
        Assert.Throws<CC3DProtocolException>(() => CC3DListProtocol.DecodeTotalCapacity(Convert.FromHexString("D706" + "00025D78"), 6));
        // The second frame claims length 10, but only three bytes remain, so the block is refused.
        Assert.Throws<InvalidDataException>(() => new CC3DListBinaryBlock(Convert.FromHexString("0104" + "01F4" + "130A00")));
    }

    [Fact]
    public void FirmwareTransferFramesFollowTheRulesAndBadRepliesAreRefused()
    {
        // Odd length 9 (2 + sequence + 5 data bytes) is padded to 10.
        Assert.Equal(Convert.FromHexString("7E09" + "0007" + "0102030405" + "00"),
            CC3DFirmwareUpdateProtocol.EncodeData(7, [1, 2, 3, 4, 5], isLastChunk: true));
        // The same five bytes are refused when they are not flagged as the last chunk.
        Assert.Throws<ArgumentException>(() => CC3DFirmwareUpdateProtocol.EncodeData(8, [1, 2, 3, 4, 5], isLastChunk: false));
        // 1002 lies outside the range a begin frame accepts.
        Assert.Throws<ArgumentOutOfRangeException>(() => CC3DFirmwareUpdateProtocol.EncodeBegin(1002));

        var prepare = CC3DFirmwareUpdateProtocol.ParsePrepare(Convert.FromHexString("00000100" + "00000010"));
        // The 0x10 in the second word gives the next sequence, 16.
        Assert.Equal((CC3DFirmwareSlot.B, CC3DFirmwareSlot.A, 16u), (prepare.Target, prepare.Fallback, prepare.NextSequence));
        // An AB update whose target and fallback are the same slot.
        Assert.Throws<InvalidDataException>(() => CC3DFirmwareUpdateProtocol.ParsePrepare(Convert.FromHexString("00000101" + "00000010")));
    }

    [Fact]
    public void SignatureFromAKeyOutsideTheTrustRootIsRefused()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] digest = SHA256.HashData("UFW2"u8);
            byte[] signature = key.SignHash(digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var verifier = new Ufw2PemSignatureVerifier(dir);

            // An empty directory holds no key for id 1.
            Assert.False(verifier.TryVerify(1, digest, signature, out _));
            Assert.Equal("MissingTrustKey", verifier.FailureCode);

            // Installing the signing key's own public key still fails, because it is outside the
            // trust root, and the error names the fingerprint.
            File.WriteAllText(verifier.GetKeyPath(1), key.ExportSubjectPublicKeyInfoPem());
            Assert.False(verifier.TryVerify(1, digest, signature, out string error));
            Assert.Equal("InvalidTrustKey", verifier.FailureCode);
            Assert.Contains("fingerprint", error);
        }
        finally
        {
            // The temporary directory is deleted even when an assertion fails.
            Directory.Delete(dir, true);
        }
    }
}
