/*
 * Turns a WSDL address into a callable SOAP client at run time. ExecuteQuery looks up or builds a
 * client type, creates a fresh instance for each call and invokes the named method by reflection.
 * wf_buildclient downloads the WSDL, imports it into a CodeDOM namespace, compiles that in memory
 * and picks out the generated client class. The static cache is shared by all instances and keyed
 * by url alone, so two proxies with the same address share one type.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using Microsoft.CSharp;

namespace voice_rec
{
    /// <summary>
    /// Calls a SOAP web service known only by its WSDL address: the WSDL is read, a client class is
    /// built from it and compiled, and the method is invoked by name. Errors reach the caller.
    /// </summary>
    public class WebServiceProxy
    {
        // One compiled client class per WSDL address, so the timer's calls compile once.
        private static Dictionary<string, Type> clients = new Dictionary<string, Type>();

        private string url;
        private string method;

        public WebServiceProxy(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public object ExecuteQuery(string methodname, object[] args)
        {
            Type client;
            // The lock stays held while a missing client is downloaded and compiled, so concurrent
            // first calls for one address build it only once. A build that throws caches nothing,
            // and the next call tries again.
            lock (clients)
            {
                if (clients.TryGetValue(url, out client) == false)
                {
                    client = wf_buildclient();
                    clients[url] = client;
                }
            }
            object service = Activator.CreateInstance(client);
            try
            {
                return client.GetMethod(methodname).Invoke(service, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so callers see the service's own exception, such
                // as a SoapException.
                throw ex.InnerException;
            }
        }

        private Type wf_buildclient()
        {
            ServiceDescription description;
            using (WebClient web = new WebClient())
            using (Stream stream = web.OpenRead(url))
            {
                description = ServiceDescription.Read(stream);
            }
            ServiceDescriptionImporter importer = new ServiceDescriptionImporter();
            importer.ProtocolName = "Soap";
            importer.AddServiceDescription(description, null, null);
            CodeNamespace space = new CodeNamespace("voice_rec.WebService");
            CodeCompileUnit unit = new CodeCompileUnit();
            unit.Namespaces.Add(space);
            // Import writes the generated client and data classes into space, and the unit carries
            // them to the compiler below.
            importer.Import(space, unit);

            CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll" });
            parameters.GenerateInMemory = true;
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, unit);
            if (results.Errors.HasErrors)
                throw new Exception("Web服务" + url + "的客户端编译失败:" + results.Errors[0].ErrorText);
            foreach (Type t in results.CompiledAssembly.GetTypes())
            {
                // The first compiled type deriving from SoapHttpClientProtocol is returned as the
                // client, and generated data classes are passed over.
                if (t.IsSubclassOf(typeof(SoapHttpClientProtocol))) return t;
            }
            throw new Exception("Web服务" + url + "没有" + method + "的客户端");
        }
    }
}
