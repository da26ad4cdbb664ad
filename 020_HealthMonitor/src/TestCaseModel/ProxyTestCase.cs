/*
 * Tests whether a URI can be reached, optionally through an HTTP proxy with credentials. Run takes
 * method and timeout from the first ProxyTestBehaviour, decrypts the proxy password when an
 * EncryptionBehaviour is set, sends one request and reports success only if a response comes back.
 */
using HealthMonitor.Exceptions;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.TestInputModel;
using HealthMonitor.TestOutputModel;
using HealthMonitor.TestCaseModel;
using System.ServiceProcess;



namespace HealthMonitor.TestCaseModel
{
    /// <summary>
    /// Creates and runs a Proxy process TestCase with the given TestInput
    /// </summary>
    public class ProxyTestCase : BaseTestCase<ProxyTestInput, ProxyTestOutput>
    {
        #region Constructors
        public ProxyTestCase()
            : base()
        {
        }
        #endregion

        #region Overrides
        public override ProxyTestOutput Run(ProxyTestInput input)
        {
            bool status = false;
            IException exp = null;
            object infos = null;
            string password = null;

            try
            {
                var behaviour = this.GetTestBehaviour<ProxyTestBehaviour>();
                if (behaviour == null)
                {
                    // Without a behaviour the request is a GET with a 5000 ms timeout.
                    behaviour = new ProxyTestBehaviour("default", "GET", 5000);
                }

                var cypherBehaviour = this.GetTestBehaviour<EncryptionBehaviour>();
                password = input.Password;

                // The stored password is read as Base64 ciphertext and run through the behaviour's
                // transform; if decoding or decrypting fails the input text is used as is.
                if (cypherBehaviour != null && !string.IsNullOrEmpty(password))
                {
                    try
                    {
                        using (var memoryStream = new MemoryStream(Convert.FromBase64String(password)))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, cypherBehaviour.GetTransform(), CryptoStreamMode.Read))
                            {
                                using (var streamReader = new StreamReader(cryptoStream))
                                {
                                    password = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        password = input.Password;
                    }

                }
                HttpWebRequest webRequest = WebRequest.Create(input.TestUri) as HttpWebRequest;

                if (webRequest != null)
                {
                    // No proxy is set when ProxyHost is empty, leaving the request's default proxy
                    // in place; credentials are attached only when a user name is given.
                    if (!string.IsNullOrEmpty(input.ProxyHost))
                    {
                        WebProxy proxy = new WebProxy(input.ProxyHost, input.Port);

                        if (!string.IsNullOrEmpty(input.UserName))
                        {
                            proxy.Credentials = new NetworkCredential(input.UserName, password);
                        }
                        webRequest.Proxy = proxy;
                    }
                    webRequest.Timeout = behaviour.TimeOut;
                    webRequest.Method = behaviour.Method;

                    // GetResponse throws for error status codes, timeouts and connection faults,
                    // so reaching the body means the call succeeded; the response is disposed at
                    // once since only success matters.
                    using (var webResponse = webRequest.GetResponse())
                    {
                        status = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, from a bad URI to a refused connection, gives a false status with
                // the exception attached.
                exp = new ExceptionModel(ex);

                status = false;
            }
            return new ProxyTestOutput(status, exp, infos);
        }

        #endregion
    }
}
