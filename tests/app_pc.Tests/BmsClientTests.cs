/*
 * Drives a BmsClient against a pseudo-terminal device: each test sends a request, checks the exact
 * bytes written, feeds back device frames, and checks the ResponseReceived and RequestCompleted
 * events. Together they cover read and write round trips, error replies, replies that do not match
 * the pending request, timeouts with resends, one-at-a-time queueing, and a reply split across two
 * writes.
 */
using System.Linq;
using app_pc.Protocol;
using Xunit;

namespace app_pc.Tests
{
    public class BmsClientTests
    {
        [Fact]
        public void SendRead_WritesExactFrame_AndReplyCompletesWithSuccess()
        {
            using (var line = new DeviceLine(0x0001))
            {
                line.Client.SendRead(0x0100, 0x006F);

                // A read request is 9 bytes: address 0x0001, function 0x03, command 0x0100, the
                // requested length 0x006F in the length field with no data, then two CRC bytes.
                Assert.Equal(new byte[] { 0x00, 0x01, 0x03, 0x01, 0x00, 0x00, 0x6F, 0x1F, 0x01 }, line.Device.Read(9));

                // Address and command match the pending read, so this reply both raises
                // ResponseReceived and completes the request with the same response object.
                line.Device.Write(DeviceLine.Frame(0x0001, 0x03, 0x0100, new byte[] { 0x41, 0x42, 0x43 }));
                BmsResponse response = DeviceLine.Take(line.Responses);
                Assert.Equal(0x0001, response.Address);
                Assert.Equal(0x0100, response.Command);
                Assert.Equal(new byte[] { 0x41, 0x42, 0x43 }, response.Data);
                Assert.True(response.CrcValid);
                Assert.False(response.IsError);

                BmsRequestResult result = DeviceLine.Take(line.Completed);
                Assert.Equal(BmsRequestState.Success, result.State);
                Assert.Equal(0x0100, result.Request.Command);
                Assert.Same(response, result.Response);
            }
        }

        [Fact]
        public void SendWrite_PutsDataOnWire_AndAckCompletesWrite()
        {
            using (var line = new DeviceLine(0x0002))
            {
                line.Client.SendWrite(0x0800, new byte[] { 0x77 });

                // A write frame is the 7-byte header, the data and 2 CRC bytes, so one data byte
                // gives 10.
                Assert.Equal(DeviceLine.Frame(0x0002, 0x10, 0x0800, new byte[] { 0x77 }), line.Device.Read(10));

                // The acknowledgement echoes function 0x10 and the command with zero data bytes.
                line.Device.Write(DeviceLine.Frame(0x0002, 0x10, 0x0800, new byte[0]));
                BmsRequestResult result = DeviceLine.Take(line.Completed);
                Assert.Equal(BmsRequestState.Success, result.State);
                Assert.True(result.Request.IsWrite);
                Assert.True(result.Response.IsWrite);
                Assert.Empty(result.Response.Data);
            }
        }

        [Fact]
        public void ErrorReply_CompletesWithErrorResponseAndDeviceCode()
        {
            using (var line = new DeviceLine(0x0001))
            {
                line.Client.SendWrite(0x0300, new byte[10]);
                // Drains the 19-byte request (7 + 10 + 2) so the device side starts empty.
                line.Device.Read(19);

                // Function 0x90 is the write function 0x10 with the top bit set; its single data
                // byte is reported as ErrorCode, leaving Data empty.
                line.Device.Write(DeviceLine.Frame(0x0001, 0x90, 0x0300, new byte[] { 0x06 }));
                BmsRequestResult result = DeviceLine.Take(line.Completed);
                Assert.Equal(BmsRequestState.ErrorResponse, result.State);
                Assert.True(result.Response.IsError);
                Assert.Equal(0x06, result.Response.ErrorCode);
                Assert.Empty(result.Response.Data);
            }
        }

        [Fact]
        public void RepliesNotForTheRequest_DoNotCompleteIt()
        {
            using (var line = new DeviceLine(0x0001))
            {
                line.Client.SendRead(0x0000, 2);
                line.Device.Read(9);

                byte[] badCrc = DeviceLine.Frame(0x0001, 0x03, 0x0000, new byte[] { 0x12, 0x34 });
                // Flipping the last CRC byte makes this frame fail its check.
                badCrc[badCrc.Length - 1] ^= 0xFF;
                byte[] otherAddress = DeviceLine.Frame(0x0002, 0x03, 0x0000, new byte[] { 0x12, 0x34 });
                byte[] otherCommand = DeviceLine.Frame(0x0001, 0x03, 0x0100, new byte[] { 0x12, 0x34 });
                byte[] right = DeviceLine.Frame(0x0001, 0x03, 0x0000, new byte[] { 0x56, 0x78 });
                // All four frames arrive in one write; the three wrong ones still raise
                // ResponseReceived, but only the last completes the request.
                line.Device.Write(badCrc.Concat(otherAddress).Concat(otherCommand).Concat(right).ToArray());

                Assert.False(DeviceLine.Take(line.Responses).CrcValid);
                Assert.Equal(0x0002, DeviceLine.Take(line.Responses).Address);
                Assert.Equal(0x0100, DeviceLine.Take(line.Responses).Command);
                BmsRequestResult result = DeviceLine.Take(line.Completed);
                Assert.Equal(BmsRequestState.Success, result.State);
                // RawBytes equals the whole fourth frame, CRC included, so completion came from it
                // and not an earlier frame.
                Assert.Equal(right, result.Response.RawBytes);
            }
        }

        [Fact]
        public void QueueWrite_WithoutReply_RetriesThenTimesOutThroughCallbackAndEvent()
        {
            // The line's own address is not used here: the queued write carries address 0x0005,
            // which is what appears in the frame.
            using (var line = new DeviceLine(0x0000))
            {
                BmsRequestResult callbackResult = null;
                // No reply is ever written, so the request runs out of attempts; the test expects
                // three identical frames, one more than the 2 given, and the same result object in
                // the callback and the event.
                line.Client.QueueWrite(0x0005, 0x0B00, new byte[] { 1, 2 }, 200, 2, r => callbackResult = r);

                byte[] frame = DeviceLine.Frame(0x0005, 0x10, 0x0B00, new byte[] { 1, 2 });
                BmsRequestResult result = DeviceLine.Take(line.Completed);
                Assert.Equal(BmsRequestState.Timeout, result.State);
                Assert.Null(result.Response);
                Assert.Same(result, callbackResult);
                // Read only after completion, so every send made before the timeout result is
                // counted.
                Assert.Equal(Enumerable.Repeat(frame, 3).SelectMany(b => b).ToArray(), line.Device.ReadAll(100));
                Assert.Equal(new[] { frame, frame, frame }, line.Sent);
            }
        }

        [Fact]
        public void QueuedRequests_GoOneAtATime_AndClearQueueDropsWaiting()
        {
            using (var line = new DeviceLine(0x0001))
            {
                line.Client.SendRead(0x0000, 1);
                line.Client.SendRead(0x0100, 1);
                line.Client.SendRead(0x0200, 1);

                // Nine bytes after 200 ms means only the first request went out while it awaited
                // its reply.
                byte[] first = line.Device.ReadAll(200);
                Assert.Equal(new byte[] { 0x00, 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }, first.Take(7));
                Assert.Equal(9, first.Length);

                line.Device.Write(DeviceLine.Frame(0x0001, 0x03, 0x0000, new byte[] { 9 }));
                Assert.Equal(0x0000, DeviceLine.Take(line.Completed).Request.Command);
                byte[] second = line.Device.Read(9);
                // Byte 3 is the command's high byte, 0x01 for command 0x0100, so the second
                // request goes out only after the first completes.
                Assert.Equal(0x01, second[3]);

                line.Client.ClearQueue();
                // After ClearQueue, the third request is never sent and the one already on the
                // wire neither resends nor completes within 700 ms.
                Assert.Empty(line.Device.ReadAll(700));
                Assert.Empty(line.Completed);
            }
        }

        [Fact]
        public void ReplyInTwoPieces_IsOneResponse()
        {
            using (var line = new DeviceLine(0x0001))
            {
                line.Client.SendRead(0x0B00, 4);
                line.Device.Read(9);

                byte[] reply = DeviceLine.Frame(0x0001, 0x03, 0x0B00, new byte[] { 1, 2, 3, 4 });
                // The first five bytes stop just before the length field.
                line.Device.Write(reply.Take(5).ToArray());
                // While half a frame is pending, the client writes nothing to the device.
                Assert.Empty(line.Device.ReadAll(100));
                line.Device.Write(reply.Skip(5).ToArray());

                BmsResponse response = DeviceLine.Take(line.Responses);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, response.Data);
                Assert.Equal(reply, response.RawBytes);
                Assert.Equal(BmsRequestState.Success, DeviceLine.Take(line.Completed).State);
                // The two pieces yield exactly one response with nothing left over.
                Assert.Empty(line.Responses);
            }
        }
    }
}
