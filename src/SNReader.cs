/*
 * Exposes a COM-visible reader that asks a TCP server for the next serial number and reports the
 * outcome as a numeric code plus text. The constructor reads the endpoint from an XML file once
 * and builds the client. Each FetchNextSN call wraps that shared client in a synchronized
 * messenger, connects, sends a request and waits for one text reply. Separately, each non-empty
 * text message raised through the client's MessageReceived event is answered with an
 * acknowledgement that contains that text. A test method returns canned results for each code
 * without touching the network.
 */
using System;
using Hik.Communication.Scs.Communication.EndPoints.Tcp;
using Hik.Communication.Scs.Communication.Messages;
using Hik.Communication.Scs.Client;
using Hik.Communication.Scs.Communication.Messengers;
using Hik.Communication.Scs.Communication.EndPoints;
using System.Xml;
using System.Runtime.InteropServices;
namespace Dalbera.MES.SN.Util
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("197D5301-CF79-4EAE-9344-510AD08EE190")]
    [ComSourceInterfaces(typeof(ISNReader))]
    public class SNReader : ISNReader
    {
        struct IpConfig
        {
            public int Port { get; set; }
            public string IP { get; set; }
        }
        /// <summary>
        /// Shared by the constructor, FetchNextSN and the event handler. It stays null if endpoint
        /// setup throws, because the constructor swallows the error.
        /// </summary>
        IScsClient client = null;
        public SNReader()
        {
            try
            {
                IpConfig ipCfg = GetIpConfig();
                this.client = ScsClientFactory.CreateClient(new ScsTcpEndPoint(ipCfg.IP, ipCfg.Port));
               
                client.MessageReceived += Client_MessageReceived;
            }
            catch
            {
            }
        }

        #region ISNReader 成员

        public MessageResult FetchNextSN()
        {
            MessageResult result = new MessageResult();

            try
            {
                #region 与MES服务器连接及取消息处理
                // The using block disposes the messenger after each request, so every call starts
                // a new messenger on the same client.
                using (var messager = new SynchronizedMessenger<IScsClient>(client))
                {
                    try
                    {
                        messager.Start();
                        // The timeout is in milliseconds and is set before Connect: 5 * 1000 gives
                        // five seconds.
                        client.ConnectTimeout = 5 * 1000;
                        client.Connect();
                    }
                    catch
                    {
                        // Any failure while starting or connecting gives code 2 with an empty SN,
                        // and the request is never sent.
                        result.SN = string.Empty;
                        result.Result = 2;
                        return result;
                    }
                    messager.SendMessage(new ScsTextMessage("REQUEST"));

                    ScsTextMessage recvMsg = messager.ReceiveMessage<ScsTextMessage>();
                    // An empty reply gives code 1 with no number. Non-empty text is taken as the
                    // SN with code 0.
                    if (string.IsNullOrEmpty(recvMsg.Text))
                    {
                        result.Result = 1;
                        result.SN = string.Empty;
                    }
                    else
                    {
                        result.SN = recvMsg.Text;
                        result.Result = 0;
                    }
                }
                #endregion
            }
            catch
            {
                // Code 3 covers failures outside the connect step, such as sending or receiving.
                result.Result = 3;
                result.SN = string.Empty;
            }


            return result;
        }

        public MessageResult Test_FetchNextSN(int rstCode)
        {
            MessageResult result = new MessageResult();
            result.Result = rstCode;
            // Codes outside 0 to 3 keep the given Result but leave SN unset, so it is null.
            switch(rstCode)
            {
                case 0:
                    result.SN = "1234567890ABCDEFGHIJ1234567890ab";
                    break;
                case 1:
                    result.SN = "无可用条码";
                    break ;
                case 2:
                case 3:
                    result.SN = "调用失败！";
                    break;
            }

            return result;
        }
        #endregion

        void Client_MessageReceived(object sender, MessageEventArgs e)
        {
            ScsTextMessage message = e.Message as ScsTextMessage;
            if (message == null || string.IsNullOrEmpty(message.Text))
            {
                return;
            }


            ScsTextMessage replyMsg = new ScsTextMessage();

            // The received text is echoed back between brackets inside a fixed acknowledgement.
            replyMsg.Text = "Barcode:\t[" + message.Text + "]\t烧录成功!";

            client.SendMessage(replyMsg);
        }

        private IpConfig GetIpConfig()
        {
            string strIp = "127.0.0.1";
            int port = 10085;

            try
            {
                XmlDocument xmldoc = new XmlDocument();

                xmldoc.Load("SNReader.xml");

                XmlNode xmlHost = xmldoc.SelectSingleNode("Config/IP");

                XmlNode xmlPort = xmldoc.SelectSingleNode("Config/Port");

                strIp = xmlHost.InnerText;

                // Unparseable port text keeps the default 10085. If the file or the IP node is
                // missing, the catch keeps both defaults. If only the Port node is missing, the IP
                // from the file is kept, because it was assigned before xmlPort is dereferenced.
                port = int.TryParse(xmlPort.InnerText, out int value) ? value : port;
            }
            catch
            {
            }
             

            return new IpConfig
            {
                IP = strIp,
                Port = port
            };
        }
    }

    [Guid("20AB7985-CB03-4861-A397-267E58E10E2B")]
    public interface ISNReader
    {
        MessageResult FetchNextSN(); 
        MessageResult Test_FetchNextSN(int rstCode); 
    }

    /// <summary>
    /// Result holds the outcome code: 0 for success, 1 for an empty reply, 2 for a connect failure
    /// and 3 for other failures. SN is marshalled as a BSTR for COM callers.
    /// </summary>
    public struct MessageResult
    {
        public int Result;
        [MarshalAs(UnmanagedType.BStr)]
        public string SN;
    }
}
