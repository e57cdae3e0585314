using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace com.ibm.dotnet.patterns
{
	/**
	 * <p>.Net Assembly Scanner.</p>
	 * <p>Produces an XML metadata document for a compiled .NET assembly.</p>
	 * <p>Documents the classes and methods exposed by the assembly so that the
	 * Public Interfaces exposed by the assembly can be identified and aligned with
	 * IBM Integration Bus.</p>
	 *
	 * @version 1.0
	 */
	public class DotNetAssemblyScan
	{
		/* Namespace for the XML XSD Schema */
		private static string DOTNET_NAMESPACE = "http://www.patterns.example/dotnet";
		
		/* .NET programming language type */
		private static string DOTNET_LANGUAGE = ".NET";
		
		/* Nullable Type constant for checking */
		private static string NULLABLE_TYPE_NAME = "System.Nullable";
		
		/* Constants for comparing assembly names */
		private static string IBM_BROKER_PLUGIN = "IBM.Broker.Plugin";
		
		/* .dll extension */
		private static string EXT_DLL = ".dll";
		
		/* .exe extension */
		private static string EXT_EXE = ".exe";
		
		/* Full path to the main assembly */
		private string rootAssembly;
		
		/**
		 * <p>Command-line entry point to DotNet Assembly Scanner.</p>
		 *
		 * @param arguments where:
		 * <ul>
		 * <li>arguments[0]: the assembly</li>
		 * <li>arguments[1]: the output xml file path</li>
		 * </ul>
		 *
		 */
		public static void Main(string[] arguments)
		{
			// With fewer than two arguments only the usage line is printed and no file is written.
			if (arguments.Length < 2)
			{
				Console.WriteLine("DotNetAssemblyScan.exe <AssemblyFileName> <OutputFileName>");
				return;
			}
			string assembly = arguments[0];
			string outFile = arguments[1];
			DotNetAssemblyScan scan = new DotNetAssemblyScan(assembly);
			string xmlAssemblyDetail = scan.ProcessAssembly();
			// Overwrites an existing output file. The XML is written only after the whole scan has
			// finished, so a failed scan still leaves a document with an 'exception' element.
			using (StreamWriter sw = new StreamWriter(outFile))
			{
				sw.Write(xmlAssemblyDetail);
			}
		}
		
		/**
		 * <p>Constructor for DotNetAssemblyScan.</p>
		 *
		 * @param assembly full path to the assembly
		 *
		 */
		public DotNetAssemblyScan(string assembly)
		{
			rootAssembly = assembly;
		}
		
		
		/**
		 * <p>Processes a Class.</p>
		 *
		 * @param document the XML document being created
		 * @param classesElement the parent Classes element
		 * @param type the Class being processed   
		 */
		private void ProcessClass(XmlDocument document, XmlElement classesElement, Type type)
		{
			// Exported interfaces, enums and structs are skipped, so 'classes' lists classes only.
			if (!type.IsClass)
			{
				return;
			}
			
			//
			// Create Class XML element...
			XmlElement classRoot = document.CreateElement("class");
			classesElement.AppendChild(classRoot);
			
			XmlElement nameElement = document.CreateElement("name");
			nameElement.InnerText = type.Name;
			classRoot.AppendChild(nameElement);
			
			Type baseType = type.BaseType;
			
			if (baseType != null)
			{
				XmlElement baseTypeElement = document.CreateElement("baseType");
				baseTypeElement.InnerText = baseType.Name;
				classRoot.AppendChild(baseTypeElement);
			}
			
			XmlElement namespaceElement = document.CreateElement("namespace");
			namespaceElement.InnerText = type.Namespace;
			classRoot.AppendChild(namespaceElement);
			
			XmlElement publicElement = document.CreateElement("visible");
			// Booleans are lower-cased so they read "true"/"false", as in XML Schema, not
			// "True"/"False".
			publicElement.InnerText = type.IsVisible.ToString ().ToLower ();
			classRoot.AppendChild(publicElement);
			
			XmlElement enabledElement = document.CreateElement("enabled");
			// Every class and method is written as not enabled; the written value is always
			// "false".
			enabledElement.InnerText = bool.FalseString.ToLower ();
			classRoot.AppendChild(enabledElement);

			XmlElement methodsElement = document.CreateElement("methods");
			classRoot.AppendChild(methodsElement);
			
			// GetMethods returns public instance and static methods, inherited ones included.
			foreach (MethodInfo method in type.GetMethods())
			{
				ProcessMethod(document, methodsElement, method);
			}
		}
		
		/**
		 * <p>Processes a Method.</p>
		 *
		 * @param document the XML document being created
		 * @param methodsElement the parent Methods element
		 * @param method the method being processed   
		 */
		private void ProcessMethod(XmlDocument document, XmlElement methodsElement, MethodInfo method)
		{
			//
			// Create 'method' XML element...
			XmlElement methodRoot = document.CreateElement("method");
			methodsElement.AppendChild(methodRoot);
			
			XmlElement nameElement = document.CreateElement("name");
			nameElement.InnerText = method.Name;
			methodRoot.AppendChild(nameElement);
			
			XmlElement enabledElement = document.CreateElement("enabled");
			enabledElement.InnerText = bool.FalseString.ToLower ();
			methodRoot.AppendChild(enabledElement);

			XmlElement abstractElement = document.CreateElement("abstract");
			abstractElement.InnerText = method.IsAbstract.ToString().ToLower ();
			methodRoot.AppendChild(abstractElement);
			
			XmlElement staticElement = document.CreateElement("static");
			staticElement.InnerText = method.IsStatic.ToString().ToLower ();
			methodRoot.AppendChild(staticElement);
			
			XmlElement publicElement = document.CreateElement("public");
			publicElement.InnerText = method.IsPublic.ToString().ToLower ();
			methodRoot.AppendChild(publicElement);
			
			XmlElement privateElement = document.CreateElement("private");
			privateElement.InnerText = method.IsPrivate.ToString().ToLower ();
			methodRoot.AppendChild(privateElement);
			
			int attributeIndex = 0;
			string attributes = string.Empty;
			try {
				foreach (object attributeData in method.GetCustomAttributesData())
				{
					// Attributes are joined with "|" and no separator comes before the first one,
					// e.g. "[A()]|[B()]".
					if (attributeIndex++ > 0)
					{
						attributes += "|";
					}
					attributes += attributeData.ToString();
				}
			}
			catch (Exception) {
				attributes = string.Empty;
			}
			
			XmlElement attributesElement = document.CreateElement("attributes");
			attributesElement.InnerText = attributes;
			methodRoot.AppendChild(attributesElement);
			
			//
			// Process the return type
			ProcessReturnValue(document, methodRoot, method);
			
			//
			// Create 'parameters' XML element...
			XmlElement parametersElement = document.CreateElement("parameters");
			methodRoot.AppendChild(parametersElement);
			
			//
			// Process method parameters
			//
			foreach (ParameterInfo parameter in method.GetParameters())
			{
				ProcessParameter(document, parametersElement, parameter);
			}
		}
		
		/**
		 * <p>Processes a Method Parameter.</p>
		 *
		 * @param document the XML document being created
		 * @param parametersElement the parent Parameters element
		 * @param parameter the method Parameter being processed   
		 */
		private void ProcessParameter(XmlDocument document, XmlElement parametersElement, ParameterInfo parameter)
		{
			//
			// Ignore the 'result' parameter...
			if (parameter.IsRetval)
			{
				return;
			}
			
			//
			// Create 'parameter' XML element...
			XmlElement parameterElement = document.CreateElement("parameter");
			parametersElement.AppendChild(parameterElement);
			
			XmlElement nameElement = document.CreateElement("name");
			nameElement.InnerText = parameter.Name;
			parameterElement.AppendChild(nameElement);
			
			XmlElement typeElement = document.CreateElement("type");
			typeElement.InnerText = parameter.ParameterType.ToString();
			parameterElement.AppendChild(typeElement);
			
			//
			// Parameter input if param.IsIn || (!param.IsOut && !param.IsByRef)
			//
			bool isInParam = parameter.IsIn;
			// A parameter counts as input when it carries [In], or when it is neither out, the
			// return value nor by-ref. A plain value parameter therefore reports input=true, a ref
			// parameter input=false.
			if (!isInParam)
			{
				if (!parameter.IsOut && !parameter.IsRetval && !parameter.ParameterType.IsByRef)
				{
					isInParam = true;
				}
			}
			XmlElement inParam = document.CreateElement("input");
			inParam.InnerText = isInParam.ToString().ToLower ();
			parameterElement.AppendChild(inParam);
			
			//
			// Parameter output if param.IsOut
			//
			XmlElement outParam = document.CreateElement("output");
			outParam.InnerText = parameter.IsOut.ToString().ToLower ();
			parameterElement.AppendChild(outParam);
			
			//
			// Parameter reference if param.IsByRef && !param.IsOut
			//
			bool refParam = parameter.ParameterType.IsByRef;
			// C# out parameters are also by-ref types; clearing the flag keeps 'reference' true
			// only for ref parameters, so out and ref never both report true.
			if (refParam && parameter.IsOut)
			{
				refParam = false;
			}
			XmlElement byRefParam = document.CreateElement("reference");
			byRefParam.InnerText = refParam.ToString().ToLower ();
			parameterElement.AppendChild(byRefParam);
			
			XmlElement optParam = document.CreateElement("optional");
			optParam.InnerText = parameter.IsOptional.ToString().ToLower ();
			parameterElement.AppendChild(optParam);
			
			XmlElement positionParam = document.CreateElement("position");
			positionParam.InnerText = parameter.Position.ToString();
			parameterElement.AppendChild(positionParam);
			
			//
			// Process nullable parameter
			//
			Type parameterType = parameter.ParameterType;
			// The test works on the type's text form, e.g. "System.Nullable`1[System.Int32]". A
			// by-ref nullable such as "System.Nullable`1[System.Int32]&" also starts with the
			// prefix, so 'nullable' is true for it.
			bool isNullableType = parameterType.ToString().StartsWith(NULLABLE_TYPE_NAME);
			
			XmlElement nullableElm = document.CreateElement("nullable");
			nullableElm.InnerText = isNullableType.ToString().ToLower ();
			parameterElement.AppendChild(nullableElm);
			
			//
			// A by-reference type name ends with "&". Just remove it.
			string baseType = parameterType.ToString ();
			// ParameterType.ToString() of a by-ref parameter ends in "&", e.g. "System.Int32&".
			// Dropping the last character gives "System.Int32".
			if (baseType.EndsWith("&"))
			{
				baseType = baseType.Remove(baseType.Length - 1, 1);
			}
			
			//
			// Get only the underlying type for nullable types...
			if (isNullableType)
			{
				// Takes the text between the first "[" and the "]" that closes it, counting the
				// brackets of nested type arguments. For "System.Nullable`1[System.Int32]" that is
				// 18 to 30, giving "System.Int32". The "&" was already stripped above, so by-ref
				// nullables give the same result.
				int startIndex = baseType.IndexOf("[") + 1;
				int endIndex = startIndex;
				for (int depth = 1; depth > 0; endIndex++)
				{
					depth += baseType[endIndex] == '[' ? 1 : baseType[endIndex] == ']' ? -1 : 0;
				}
				endIndex--;
				int length = endIndex - startIndex;
				baseType = baseType.Substring(startIndex, length);
			}
			
			XmlElement baseTypeParam = document.CreateElement("baseType");
			baseTypeParam.InnerText = baseType;
			parameterElement.AppendChild(baseTypeParam);
		}
		
		/**
		 * <p>Processes a Method Return Value.</p>
		 *
		 * @param document the XML document being created
		 * @param methodElement the parent Method element
		 * @param method the method being scanned   
		 */
		private void ProcessReturnValue(XmlDocument document, XmlElement methodElement, MethodInfo method)
		{
			//
			// Create 'returnType' XML element...
			XmlElement returnTypeElement = document.CreateElement("returnType");
			returnTypeElement.InnerText = method.ReturnType.ToString();
			methodElement.AppendChild(returnTypeElement);
			
			//
			// Process nullable return type
			//
			Type returnType = method.ReturnType;
			bool isNullableType = returnType.ToString().StartsWith(NULLABLE_TYPE_NAME);
			
			XmlElement nullableElement = document.CreateElement("nullable");
			nullableElement.InnerText = isNullableType.ToString().ToLower ();
			methodElement.AppendChild(nullableElement);
			
			//
			// A by-reference type name ends with "&". Just remove it.
			string typeName = returnType.ToString ();
			if (typeName.EndsWith("&"))
			{
				typeName = typeName.Remove(typeName.Length - 1, 1);
			}
			
			//
			// Get only the underlying type for nullable types...
			if (isNullableType)
			{
				// Same extraction as for parameters: "System.Nullable`1[System.Decimal]" gives
				// "System.Decimal".
				int startIndex = typeName.IndexOf("[") + 1;
				int endIndex = startIndex;
				for (int depth = 1; depth > 0; endIndex++)
				{
					depth += typeName[endIndex] == '[' ? 1 : typeName[endIndex] == ']' ? -1 : 0;
				}
				endIndex--;
				int length = endIndex - startIndex;
				typeName = typeName.Substring(startIndex, length);
			}
			
			XmlElement baseTypeElement = document.CreateElement("baseType");
			baseTypeElement.InnerText = typeName;
			methodElement.AppendChild(baseTypeElement);
		}
		
		/**
		 * <p>Processes an Assembly.</p>
		 *
		 * @return a String containing the XML meta-model data for the assembly   
		 */
		private string ProcessAssembly()
		{
			//
			// Subscribe to the assembly resolution event
			//
			// Reflection-only loads raise this event for every referenced assembly. Without the
			// handler, inspecting types whose members touch other assemblies throws, and the scan
			// ends in an 'exception' element.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(ReflectionOnlyResolveEventHandler);
			
			//
			// Create document...
			XmlDocument document = new XmlDocument();
			XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", null, null);
			document.AppendChild(declaration);
			
			// The root element is prefixed and bound to DOTNET_NAMESPACE; child elements are
			// created with no namespace and so sit outside it.
			XmlElement documentElement = document.CreateElement("dotnet:assembly", DOTNET_NAMESPACE);
			documentElement.SetAttribute("xmlns:dotnet", DOTNET_NAMESPACE);
			documentElement.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			document.AppendChild(documentElement);
			
			//
			// Scan assembly for types, provided the file is an assembly file
			//
			try
			{
				// Reflection-only load gives metadata without running code in the assembly.
				// Dependencies are not resolved automatically in this context, which is why the
				// resolve handler is subscribed before this call. Any failure here or during the
				// type scan is caught below and written as an 'exception' element, so the tool
				// still writes a document.
				Assembly assembly = Assembly.ReflectionOnlyLoadFrom(rootAssembly);
				//
				// Create 'location' XML element...
				XmlElement locationElement = document.CreateElement("location");
				locationElement.InnerText = assembly.Location;
				documentElement.AppendChild(locationElement);
				
				//
				// Create 'language' XML element...
				XmlElement languageElement = document.CreateElement("language");
				languageElement.InnerText = DOTNET_LANGUAGE;
				documentElement.AppendChild(languageElement);
				
				//
				// Create an 'assembly info' XML element...
				AssemblyName assemblyName = assembly.GetName();
				XmlElement infoElement = document.CreateElement("assemblyInfo");
				documentElement.AppendChild(infoElement);
				
				//
				// Create 'name' XML element...
				XmlElement nameElement = document.CreateElement("name");
				nameElement.InnerText = assemblyName.Name;
				infoElement.AppendChild(nameElement);
				
				//
				// Create 'version' XML element...
				XmlElement versionElement = document.CreateElement("version");
				versionElement.InnerText = assemblyName.Version.ToString();
				infoElement.AppendChild(versionElement);
				
				//
				// Create 'culture' XML element...
				XmlElement cultureElement = document.CreateElement("culture");
				cultureElement.InnerText = assemblyName.CultureInfo.ToString();
				// An invariant culture prints as an empty string, so it is written as "neutral",
				// as in assembly display names.
				if (cultureElement.InnerText.Length == 0)
				{
					cultureElement.InnerText = "neutral";
				}
				infoElement.AppendChild(cultureElement);
				
				//
				// Create 'publicKeyToken' XML element...
				XmlElement publicKeyTokenElement = document.CreateElement("publicKeyToken");
				try {
					// The token bytes become lower-case hex without dashes. An unsigned assembly
					// gives an empty token array, so the element is empty; a null token throws
					// ArgumentNullException, handled the same way.
					publicKeyTokenElement.InnerText = BitConverter.ToString(assemblyName.GetPublicKeyToken()).Replace("-", string.Empty).ToLower();
				}
				catch (ArgumentNullException) {
					publicKeyTokenElement.InnerText = string.Empty;
				}
				infoElement.AppendChild(publicKeyTokenElement);
				
				//
				// Create 'classes' XML element...
				XmlElement classesElement = document.CreateElement("classes");
				documentElement.AppendChild(classesElement);
				
				//
				// Process each class in the assembly...
				//
				foreach (Type type in assembly.GetExportedTypes())
				{
					ProcessClass(document, classesElement, type);
				}
			}
			catch (Exception ex)
			{
				XmlElement exceptionElement = document.CreateElement("exception");
				exceptionElement.InnerText = ProcessException(ex);
				documentElement.AppendChild(exceptionElement);
			}
			
			//
			// Return generated XML...
			return document.OuterXml;
		}
		
		/**
		 * <p>Processes an Exception.</p>
		 * <p>Unwind and expose a flattened form of a recursive exception chain.</p>
		 *
		 * @param exception the Exception being processed
		 * @return String containing the text form of the exception   
		 */
		private string ProcessException(Exception exception)
		{
			string exceptionText = string.Empty;
			if (exception is ReflectionTypeLoadException)
			{
				// For a type load failure the loader messages are joined one per line; the outer
				// exception message is not included.
				foreach (Exception loaderEx in ((ReflectionTypeLoadException)exception).LoaderExceptions)
				{
					exceptionText += loaderEx.Message + Environment.NewLine;
				}
			}
			else if (exception is FileLoadException)
			{
				exceptionText = exception.Message;
			}
			else if (exception is FileNotFoundException)
			{
				exceptionText = exception.Message;
			}
			else
			{
				exceptionText = exception.Message;
			}
			
			return exceptionText;
		}
		
		/**
		 * <p>Implements the .NET AppDomain ResolveEventHandler for resolving assembly dependencies.</p>
		 *
		 * @param sender the AppDomain that raised the event
		 * @param args an instance of ResolveEventArgs containing data that the event-handler will use
		 * @return an Assembly instance or null
		 */
		private Assembly ReflectionOnlyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			//
			// Attempt to resolve assembly from folder containing this assembly
			//
			AssemblyName assemblyName = new AssemblyName(args.Name);
			
			string basePath = string.Empty;
			// Only this name is probed beside the running scanner; every other dependency is
			// probed beside the scanned assembly.
			if (assemblyName.Name.Equals(IBM_BROKER_PLUGIN)) {
				//
				// Handle IBM Broker Plugin that is not added as reference so find in ScanningUtility folder only
				//
				basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
			else {
				basePath = Path.GetDirectoryName(rootAssembly);
			}
			
			//
			// Check for .dll file first
			string fullPath = Path.Combine(basePath, assemblyName.Name + EXT_DLL);
			// A .dll beside the base path wins over an .exe of the same name.
			if (!File.Exists(fullPath))
			{
				//
				// Check for .exe file if .dll file not available
				fullPath = Path.Combine(basePath, assemblyName.Name + EXT_EXE);
				if (!File.Exists(fullPath))
				{
					//
					// If assembly could not be found in the current location, attempt ReflectionOnlyLoad where runtime is expected to find assembly...
					//
					return Assembly.ReflectionOnlyLoad(args.Name);
				}
			}

			//
			// Attempt load of discovered assembly...
			//
			return Assembly.ReflectionOnlyLoadFrom(fullPath);
		}
		
	}
}
