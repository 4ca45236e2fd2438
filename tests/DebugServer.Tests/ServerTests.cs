/*
 * Checks the server's handshake, message framing and message-text fallback. The first two tests
 * talk to a running server through DapClient, and the third calls iConstants.Message in-process.
 * The handshake test passes "-en", so the refusal is compared with the English resource's
 * clientIDError text. It then drops a connection in mid-reply and connects again on the same
 * server.
 */
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using DebugServerConsole.Language;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    public class ServerTests
    {
        [Fact]
        public void HandshakeAcceptsEsdbgAndRefusesOtherClientsInEnglish()
        {
            using (DapClient dap = new DapClient("-en"))
            {
                JObject ok = dap.Initialize();
                Assert.True((bool)ok["success"]);
                Assert.True((bool)ok["body"]["supportsSetVariable"]);

                // A second initialize on the same connection, this time with an adapterID other
                // than esdbg, must come back with success false.
                JObject refused = dap.Request("initialize", new { adapterID = "other" });
                Assert.False((bool)refused["success"]);
                // The expected text is read from the same resource base name, namespace plus
                // ".ResourceEn", that the server's language setting selects.
                Assert.Equal(new ResourceManager(typeof(ResourceEn).Namespace + ".ResourceEn", typeof(ResourceEn).Assembly)
                    .GetString("clientIDError"), (string)refused["message"]);

                // A client that leaves, even before its reply goes out, makes way for the next.
                dap.Send("initialize", new { adapterID = "esdbg" });
                // Send does not wait for the reply, so the connection is closed while the server
                // may still be answering; Connect then opens a fresh one.
                dap.Close();
                dap.Connect();
                Assert.True((bool)dap.Initialize()["success"]);
            }
        }

        /// <summary>
        /// Two frames in one chunk are both handled, a frame split over two writes or larger than
        /// one read is read whole, a body's Content-Length counts UTF-8 bytes, and without -en the
        /// messages are Chinese.
        /// </summary>
        [Fact]
        public void FramesShareAChunkAndCountUtf8Bytes()
        {
            using (DapClient dap = new DapClient(""))
            {
                string first = "{\"seq\":1,\"type\":\"request\",\"command\":\"initialize\",\"arguments\":{\"adapterID\":\"esdbg\",\"clientName\":\"调试客户端\"}}";
                string second = "{\"seq\":2,\"type\":\"request\",\"command\":\"initialize\",\"arguments\":{\"adapterID\":\"其他\"}}";
                StringBuilder chunk = new StringBuilder();
                // The length comes from GetByteCount, not string length. Each of the five
                // characters of clientName takes three UTF-8 bytes, so a character count would be
                // 10 short, and the server would cut the first frame inside its body.
                foreach (string body in new[] { first, second })
                    chunk.Append("Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                byte[] bytes = Encoding.UTF8.GetBytes(chunk.ToString());
                // Both frames go out in a single write, so the server gets them together and must
                // split them by their headers.
                dap.SendRaw(bytes);

                // Replies are matched by request_seq rather than by arrival order.
                JObject ok = dap.WaitFor(m => (int?)m["request_seq"] == 1);
                JObject refused = dap.WaitFor(m => (int?)m["request_seq"] == 2);
                Assert.True((bool)ok["success"]);
                Assert.False((bool)refused["success"]);
                Assert.Equal(new ResourceManager(typeof(ResourceZh).Namespace + ".ResourceZh", typeof(ResourceZh).Assembly)
                    .GetString("clientIDError"), (string)refused["message"]);

                // The 9000 characters push the body past one read. They are all ASCII, so here
                // Length equals the byte count.
                string third = "{\"seq\":3,\"type\":\"request\",\"command\":\"initialize\",\"arguments\":{\"adapterID\":\"esdbg\",\"clientName\":\"" + new string('x', 9000) + "\"}}";
                bytes = Encoding.UTF8.GetBytes("Content-Length: " + third.Length + "\r\n\r\n" + third);
                // The first 10 bytes are "Content-Le", so even the header arrives split. The pause
                // makes the server read that part on its own.
                dap.SendRaw(bytes.Take(10).ToArray());
                Thread.Sleep(200);
                dap.SendRaw(bytes.Skip(10).ToArray());
                Assert.True((bool)dap.WaitFor(m => (int?)m["request_seq"] == 3)["success"]);
            }
        }

        [Fact]
        public void UnknownMessageIdFallsBackToTheUnknownText()
        {
            // Program.Resource and the UI culture are set directly, because no server runs in this
            // test.
            Program.Resource = new ResourceManager(typeof(ResourceEn).Namespace + ".ResourceEn", typeof(ResourceEn).Assembly);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            // An id with no text of its own must yield S_UNKNOWN's text. E_UNKNOWNCHIPTYPE must
            // not, which shows the fallback is not applied to every id.
            Assert.Equal(iConstants.Message(iConstants.S_UNKNOWN), iConstants.Message(0x7654321));
            Assert.NotEqual(iConstants.Message(iConstants.S_UNKNOWN), iConstants.Message(iConstants.E_UNKNOWNCHIPTYPE));
        }
    }
}
