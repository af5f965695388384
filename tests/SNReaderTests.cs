/*
 * Tests SNReader against a TCP listener on the loopback address. Listen starts the listener and
 * writes an SNReader.xml that points the reader at it. Serve then plays the MES side on a
 * background task: it answers each REQUEST with the next canned reply and collects any other texts
 * the reader sends. Each test checks the code and SN that come back.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Dalbera.MES.SN.Util.Tests
{
    // Each test writes SNReader.xml in the working folder, so they stay in one class.
    public class SNReaderTests
    {
        [Fact]
        public async Task FetchesSerialsAndConfirmsEachBurn()
        {
            // The empty third reply is what gives code 1 with an empty SN.
            var server = Serve(Listen(), "A1", "A2", "");
            ISNReader reader = new SNReader();

            Check(0, "A1", reader.FetchNextSN());
            Check(0, "A2", reader.FetchNextSN());
            Check(1, "", reader.FetchNextSN());
            // Only the two successful fetches send a confirmation text back, so the empty reply
            // adds nothing here.
            Assert.Equal(new[] { "Barcode:\t[A1]\t烧录成功!", "Barcode:\t[A2]\t烧录成功!" }, await server);

            // The config names the port as "x" while the listener sits on 10085, so the fetch of
            // A3 passing means an unreadable port falls back to 10085.
            Serve(Listen(10085, "x"), "A3");
            Check(0, "A3", new SNReader().FetchNextSN());
        }

        [Fact]
        public void NoServerGivesCode2()
        {
            // Stopping the listener right away leaves the config naming a port where nothing
            // listens.
            Listen().Stop();
            Check(2, "", new SNReader().FetchNextSN());
        }

        [Fact]
        public void ConnectionClosedWithoutReplyGivesCode3()
        {
            // With no replies, the first REQUEST ends Serve's loop, and the connection closes
            // unanswered.
            Serve(Listen());
            Check(3, "", new SNReader().FetchNextSN());
        }

        [Fact]
        public void TestFetchGivesSampleResults()
        {
            ISNReader reader = new SNReader();

            Check(0, "1234567890ABCDEFGHIJ1234567890ab", reader.Test_FetchNextSN(0));
            Check(1, "无可用条码", reader.Test_FetchNextSN(1));
            Check(2, "调用失败！", reader.Test_FetchNextSN(2));
            // A code outside 0 to 2 gives a null SN.
            Check(7, null, reader.Test_FetchNextSN(7));
        }

        static void Check(int code, string sn, MessageResult result)
        {
            Assert.Equal(code, result.Result);
            Assert.Equal(sn, result.SN);
        }

        static TcpListener Listen(int port = 0, string portText = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Port 0 lets the system pick a free port, which can only be read back after Start.
            portText ??= ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            File.WriteAllText("SNReader.xml", $"<Config><IP>127.0.0.1</IP><Port>{portText}</Port></Config>");
            return listener;
        }

        // Replies to each REQUEST in turn, then closes; returns the other texts it got till a second's silence after the last reply.
        static Task<List<string>> Serve(TcpListener listener, params string[] replies)
        {
            return Task.Run(() =>
            {
                var received = new List<string>();
                using var client = listener.AcceptTcpClient();
                client.ReceiveTimeout = 10000;
                var reader = new BinaryReader(client.GetStream());
                var writer = new BinaryWriter(client.GetStream());
                int next = 0;
                try
                {
                    // The loop ends at a REQUEST only once every reply is used. For example, with
                    // A1, A2 and "" it answers three REQUESTs and collects the two confirmations
                    // between them.
                    for (string text; (text = reader.ReadString()) != "REQUEST" || next < replies.Length;)
                    {
                        if (text == "REQUEST")
                        {
                            writer.Write(replies[next++]);
                            // After the last reply, the one-second timeout limits how long the
                            // task waits for trailing confirmations.
                            client.ReceiveTimeout = next < replies.Length ? 10000 : 1000;
                        }
                        else
                        {
                            received.Add(text);
                        }
                    }
                }
                catch (IOException)
                {
                }
                // A read timeout or a closed connection raises IOException, which ends the wait,
                // and the texts gathered so far are returned.
                return received;
            });
        }
    }
}
