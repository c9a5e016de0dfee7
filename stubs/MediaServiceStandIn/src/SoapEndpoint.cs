// Stand-in for the media service: the SOAP side. The wire form of each method (element names,
// namespace, parameters, out values) is read from the program's own proxy class
// Meldatec.MediaService.MediaService, the way a document/literal client maps it, and the XML is
// read and written by XmlSerializer with the program's Meldatec.MediaService data classes. Each
// call goes to the method of the same name and parameters in MediaServiceMethods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using Proxy = Meldatec.MediaService.MediaService;

namespace MediaServiceStandIn
{
    internal class SoapEndpoint
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Operation
        {
            public string Name;
            public MethodInfo Handler;
            public ParameterInfo[] Parameters;
            public XmlSerializer Request;
            public XmlSerializer Response;
        }

        private readonly object _handlers;
        private readonly Dictionary<string, Operation> _operations = new Dictionary<string, Operation>();

        public SoapEndpoint(object handlers)
        {
            _handlers = handlers;
            WebServiceBindingAttribute binding = typeof(Proxy).GetCustomAttribute<WebServiceBindingAttribute>();
            XmlReflectionImporter importer = new XmlReflectionImporter(binding.Namespace);
            List<Operation> operations = new List<Operation>();
            List<XmlMapping> mappings = new List<XmlMapping>();
            foreach (MethodInfo method in typeof(Proxy).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                SoapDocumentMethodAttribute soap = method.GetCustomAttribute<SoapDocumentMethodAttribute>();
                if (soap == null)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                MethodInfo handler = handlers.GetType().GetMethod(method.Name, parameters.Select(p => p.ParameterType).ToArray());
                if (handler == null)
                    throw new MissingMethodException("the stand-in does not answer " + method.Name);

                List<XmlReflectionMember> inputs = new List<XmlReflectionMember>();
                List<XmlReflectionMember> outputs = new List<XmlReflectionMember>();
                outputs.Add(new XmlReflectionMember
                {
                    MemberName = method.Name + "Result",
                    MemberType = method.ReturnType,
                    XmlAttributes = new XmlAttributes(method.ReturnTypeCustomAttributes),
                    IsReturnValue = true,
                    OverrideIsNullable = true,
                });
                foreach (ParameterInfo parameter in parameters)
                {
                    XmlReflectionMember member = new XmlReflectionMember
                    {
                        MemberName = parameter.Name,
                        MemberType = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType,
                        XmlAttributes = new XmlAttributes(parameter),
                    };
                    if (parameter.IsOut)
                        outputs.Add(member);
                    else
                        inputs.Add(member);
                }
                string requestName = string.IsNullOrEmpty(soap.RequestElementName) ? method.Name : soap.RequestElementName;
                string responseName = string.IsNullOrEmpty(soap.ResponseElementName) ? method.Name + "Response" : soap.ResponseElementName;
                mappings.Add(importer.ImportMembersMapping(requestName, soap.RequestNamespace, inputs.ToArray(), true));
                mappings.Add(importer.ImportMembersMapping(responseName, soap.ResponseNamespace, outputs.ToArray(), true));
                operations.Add(new Operation { Name = requestName, Handler = handler, Parameters = parameters });
            }

            // One mapping at a time: Mono's FromMappings cannot take several members mappings at once.
            for (int i = 0; i < operations.Count; i++)
            {
                operations[i].Request = XmlSerializer.FromMappings(new XmlMapping[] { mappings[2 * i] })[0];
                operations[i].Response = XmlSerializer.FromMappings(new XmlMapping[] { mappings[2 * i + 1] })[0];
                _operations[operations[i].Name] = operations[i];
            }
        }

        public HttpResponse Handle(HttpRequest request, object syncRoot)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new MemoryStream(request.Body), settings))
                {
                    reader.MoveToContent();
                    reader.ReadStartElement("Envelope", SoapNamespace);
                    reader.MoveToContent();
                    if (reader.LocalName == "Header" && reader.NamespaceURI == SoapNamespace)
                    {
                        reader.Skip();
                        reader.MoveToContent();
                    }
                    reader.ReadStartElement("Body", SoapNamespace);
                    reader.MoveToContent();

                    Operation operation;
                    if (!_operations.TryGetValue(reader.LocalName, out operation))
                        return Fault("Client", "no such method: " + reader.LocalName);

                    object[] inputs = (object[])operation.Request.Deserialize(reader);
                    object[] arguments = new object[operation.Parameters.Length];
                    int next = 0;
                    foreach (ParameterInfo parameter in operation.Parameters)
                    {
                        if (!parameter.IsOut)
                            arguments[parameter.Position] = inputs[next++];
                    }

                    // The answer is computed and written under the data lock, so it shows one
                    // state of the data.
                    lock (syncRoot)
                    {
                        object result;
                        try
                        {
                            result = operation.Handler.Invoke(_handlers, arguments);
                        }
                        catch (TargetInvocationException e)
                        {
                            return Fault("Server", e.InnerException.ToString());
                        }
                        List<object> outputs = new List<object> { result };
                        foreach (ParameterInfo parameter in operation.Parameters)
                        {
                            if (parameter.IsOut)
                                outputs.Add(arguments[parameter.Position]);
                        }
                        return Envelope(writer => operation.Response.Serialize(writer, outputs.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                return Fault("Client", e.ToString());
            }
        }

        private static HttpResponse Envelope(Action<XmlWriter> writeBody)
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("soap", "Envelope", SoapNamespace);
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                writer.WriteStartElement("Body", SoapNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            HttpResponse response = new HttpResponse { ContentType = "text/xml; charset=utf-8", Body = stream.ToArray() };
            return response;
        }

        private static HttpResponse Fault(string code, string message)
        {
            HttpResponse response = Envelope(writer =>
            {
                writer.WriteStartElement("Fault", SoapNamespace);
                writer.WriteStartElement("faultcode", "");
                writer.WriteQualifiedName(code, SoapNamespace);
                writer.WriteEndElement();
                writer.WriteElementString("faultstring", "", message);
                writer.WriteEndElement();
            });
            response.Status = 500;
            return response;
        }
    }
}
