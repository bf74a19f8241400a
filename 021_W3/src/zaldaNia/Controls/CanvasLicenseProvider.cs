using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using IO = System.IO;
using System.IO;
using System.Text;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Controls
{
   /// <summary>
   /// A <see cref="T:System.ComponentModel.LicenseProvider"/> that fetches a license
   /// for unlocking a control assembly from the application or component
   /// configuration file, from the assembly resources or from the license context.
   /// </summary>
    public sealed class CanvasLicenseProvider : LicenseProvider
    {
		/// <summary>
		/// Gets a license for unlocking a control assembly.
		/// This implementation uses one of the following strategies:
		///   1. fetch a hard coded license key configured via 
		///      <see cref="P:zaldaNia.Utils.LicenseConfig.LicenseString"/>
		///   2. if <paramref name="context"/> indicates runtime try to fetch a license from *.licenses resource(s)
		///   3. if <paramref name="context"/> indicates runtime, locate the XML license file of the assembly
		///      containing the type <paramref name="type"/> and return a license for the
		///      unlock string contained in that file
		///   4. if <paramref name="context"/> indicates design time, create a license using the
		///      values acquired from user if no license could be found in the above steps.
		/// </summary>
		/// <param name="context">The context for which the license is needed.</param>
		/// <param name="type">The <see cref="T:System.Type"/> of the licensed component.</param>
		/// <param name="instance">The instance of the component. null if and only if context.Mode != LicenseUsageMode.Runtime.</param>
		/// <param name="allowExceptions">If true and if the license is invalid, throw an exception; otherwise return null.</param>
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
			// A configured key string takes priority over every other source. If that string
			// cannot be decoded, null is returned without trying the other sources.
			string keyString = LicenseConfig.Instance.LicenseString;
			if(keyString != null) {
                string key = LicenseFileReader.DecodeLicenseString(keyString);
                if(key != null) {
                  return new YLicense(key);
                } else {
                  return null;
                }
			}
            if (context != null)
            {
                if (context.UsageMode == LicenseUsageMode.Runtime)
                {
                    //1. look @cachedXmlResources
                    object license = GetLicenseResourceCached(type);
                    if (license != null)
                    {
                        return new YLicense(license is string ? (string)license
                            : LicenseFileReader.GetLicenseString((XmlDocument)license));
                    }
                    //2. look in the context
                    string key = context.GetSavedLicenseKey(type, null);
                    if (key != null)
                    {
                        return new YLicense(key);
                    }
                    // Failures while walking the stack are ignored so that the search over all
                    // loaded assemblies still runs.
                    try
                    {
                       	//3. try to locate the license resource in the calling stack
                       	StackFrame[] frames = new StackTrace().GetFrames();
                       	if(frames != null) {
                       	foreach (StackFrame frame in frames)
                       	{
							MethodBase currentMethod = frame.GetMethod();
							// Methods without a declaring type, such as global module methods, are
							// resolved through their module.
							Assembly currentAssembly = currentMethod.DeclaringType != null
										? currentMethod.DeclaringType.Assembly
										: currentMethod.Module.Assembly;
							key = context.GetSavedLicenseKey(type, currentAssembly);
							if (key != null)
							{
								return new YLicense(key);
							}
                       	}
                       }
                    } catch(Exception) {
                       	//ignore
                    }
                    try
                    {
                       	//4. try to locate the license resource in all assemblies
                       	foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                       	{
							key = context.GetSavedLicenseKey(type, assembly);
							if (key != null)
							{
								return new YLicense(key);
							}
                       	}
                    } catch(Exception) {
                       	//ignore
                    }

                }
                else
                {
                    //design-time license requested
                    string decoded = LicenseFileReader.GetLicenseString(context, type);
                    // A design-time license is always returned, even when no file was found and
                    // decoded is null. In that case a hint is written to the error output.
                    YLicense result = new YLicense(decoded);
                    result.SetDesigntimeKeystring(context.UsageMode == LicenseUsageMode.Designtime);
                    // The key is stored in the context so that a later runtime lookup can find it
                    // through GetSavedLicenseKey.
                    context.SetSavedLicenseKey(type, result.LicenseKey);
                    if (decoded == null)
                    {
                       	Console.Error.WriteLine(GetType().Assembly
                               + ": " + ENTER_LICENSE_KEY);
                    }
                    return result;

                }
            }
            // Reached when there is no context, or when every runtime lookup failed.
            if (allowExceptions)
            {
                throw new LicenseException(type, instance, ENTER_LICENSE_KEY);
            }
            return null;
        }

        /// <summary>
        /// Rotates each digit and ASCII letter forward by one within its range: 9 wraps to 0, Z to
        /// A, and z to a. All other characters are copied unchanged.
        /// </summary>
        private static string ShiftByOne(string input)
        {
            if (input == null)
            {
                return null;
            }
            StringBuilder result = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (c == '9')
                {
                    result.Append('0');
                }
                else if (c >= '0' && c < '9')
                {
                    result.Append((char)(c + 1));
                }
                else if (c == 'Z')
                {
                    result.Append('A');
                }
                else if (c == 'z')
                {
                    result.Append('a');
                }
                else if (c >= 'A' && c < 'Z')
                {
                    result.Append((char)(c + 1));
                }
                else if (c >= 'a' && c < 'z')
                {
                    result.Append((char)(c + 1));
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

		  /// <summary>
		  /// This cache is static and shared by all instances. A null value records that the
		  /// assembly has no license resource, so it is not scanned again.
		  /// </summary>
		  private static readonly IDictionary<Assembly, XmlDocument> cachedXmlResources =
			  new Dictionary<Assembly, XmlDocument>();

        /// <summary>
        /// Caches the license resources which are represented as an XmlDocument but may also represent "not found" results as
        /// null elements or "error" results as Strings that start with "#"
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private object GetLicenseResourceCached(Type type)
        {
            //check for cached XmlDocuments
            Assembly typeAssembly = type.Assembly;
            object result = null;
            // The first lookup for an assembly stores its result, even null, so repeated requests
            // skip the resource scan.
            if (!cachedXmlResources.ContainsKey(typeAssembly))
            {
                result = GetAndCacheXmlDocument(typeAssembly);
                // cache the document, even if it's null 
                cachedXmlResources[typeAssembly] = (XmlDocument)result;
            }
            else if (cachedXmlResources[typeAssembly] != null)
            {
                return cachedXmlResources[typeAssembly];
            }
            // might have cached null earlier, but there was an license key in one of the calling assemblies
            if (result != null)
            {
                return result;
            }

            //try the calling stack to strong names
            try
            {
                //determine relevant assemblies by inspecting the call stack
                StackFrame[] frames = new StackTrace().GetFrames();
                if (frames != null)
                {
                    // The stack is walked from the outermost frame inward, so the assemblies that
                    // called earliest are checked first.
                    for (int i = frames.Length - 1; i >= 0; i--)
                    {
                        StackFrame frame = frames[i];
                        MethodBase currentMethod = frame.GetMethod();
                        Assembly currentAssembly = currentMethod.DeclaringType != null
                            ? currentMethod.DeclaringType.Assembly
                            : currentMethod.Module.Assembly;
                        if (!cachedXmlResources.ContainsKey(currentAssembly))
                        {
                            result = GetAndCacheXmlDocument(currentAssembly);
                            cachedXmlResources[currentAssembly] = (XmlDocument)result;
                            if (result != null)
                            {
                                return result;
                            }
                        }
                        else
                        {
                            if (cachedXmlResources[currentAssembly] != null)
                            {
                                return cachedXmlResources[currentAssembly];
                            }
                        }
                    }
                }
            }
            catch (XmlException)
            {
                // The "#" marker reports unreadable XML to the caller instead of plain "not
                // found". A later successful assembly still wins.
                result = "#";
            }
            catch (Exception)
            {
            }

            //try all other assemblies to see if the license is deployed to them
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // The assemblies are scanned in reverse load order. Every scanned assembly is
                // cached, including ones without a resource.
                for (int i = assemblies.Length - 1; i >= 0; i--)
                {
                    Assembly assembly = assemblies[i];
                    if (!cachedXmlResources.ContainsKey(assembly))
                    {
                        result = GetAndCacheXmlDocument(assembly);
                        cachedXmlResources[assembly] = (XmlDocument)result;
                        if (result != null)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        if (cachedXmlResources[assembly] != null)
                        {
                            return cachedXmlResources[assembly];
                        }
                    }
                }
            }
            catch (XmlException)
            {
                result = "#";
            }
            catch (Exception)
            {
            }
            return result;
        }

        private XmlDocument GetAndCacheXmlDocument(Assembly currentAssembly)
        {
            // Dynamic assemblies have no manifest resources to read, so they are skipped.
            if (currentAssembly.IsDynamic)
            {
                return null;
            }
            try
            {
                String[] resources = currentAssembly.GetManifestResourceNames();
                foreach (String resource in resources)
                {
                    if (resource.EndsWith(LicenseConstants.LICENSE_XML_FILE_NAME,
                            StringComparison.InvariantCultureIgnoreCase) || resource.EndsWith(LicenseConstants.LICENSE_XML_FILE_NAME_OBFUSCATED,
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        Stream s = currentAssembly.GetManifestResourceStream(resource);
                        if (s != null)
                        {
                            XmlDocument d = new XmlDocument();
                            // With a null resolver, external entities and DTDs referenced by the
                            // resource are not fetched.
                            d.XmlResolver = null;
                            d.Load(s);
                            return d;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static class LicenseFileReader
        {
            internal static string GetLicenseString(LicenseContext context, Type type)
            {
                string originalPath = null;
                if (context != null)
                {
                    ITypeResolutionService trs = (ITypeResolutionService)context.GetService(
                    typeof(ITypeResolutionService));

                    if (trs != null)
                    {
                        originalPath = trs.GetPathOfAssembly(
                            type.Assembly.GetName());
                    }
                }

                // Falls back to the module's own file location when no resolution service provides
                // a path.
                if (originalPath == null)
                {
                    originalPath = type.Module.FullyQualifiedName;
                }
				var directory = Path.GetDirectoryName(originalPath);

                var targetXmlFile = directory + IO.Path.DirectorySeparatorChar + LicenseConstants.LICENSE_XML_FILE_NAME_OBFUSCATED;

                // One file name is preferred, and the other is used only when the first is absent.
                if (!IO.File.Exists(targetXmlFile))
                {
                    targetXmlFile = directory + IO.Path.DirectorySeparatorChar + LicenseConstants.LICENSE_XML_FILE_NAME;
                        
                }
                if (!IO.File.Exists(targetXmlFile))
                {
                  return null;
                }
                try
                {
                    return GetLicenseStringFromFile(targetXmlFile);
                }
                catch
                {
                    return null;
                }
            }

            private static string GetLicenseStringFromFile(string s)
            {
                try
                {
                    XmlDocument x = new XmlDocument();
                    x.XmlResolver = null;
                    x.Load(s);
                    return GetLicenseString(x);
                }
                catch (XmlException)
                {
                   // "#" is returned for malformed XML, so callers can tell it apart from a
                   // missing or unreadable file, which gives null.
                   return "#";
                }
                catch (Exception)
                {
                    return null;
                }
            }

            internal static string GetLicenseString(XmlDocument document)
            {
                StringBuilder sb = new StringBuilder(1024);
                XmlNodeList clist = document.DocumentElement.ChildNodes;
                foreach (XmlNode child in clist)
                {
                    // Only leaf elements of the root are used. Nested elements and text nodes are
                    // skipped.
                    if (child.NodeType == XmlNodeType.Element
                        && child.SelectNodes("./*").Count == 0)
                    {
                        sb.Append(child.LocalName).Append('|');
                        // Backslash is escaped before the pipe, so a literal "|" in a value
                        // becomes "\|" and is not confused with the separator.
                        string inner = child.InnerText.Replace("\\", "\\\\").Replace(
                                       "|", "\\|");
                        sb.Append(inner).Append('|');
                    }
                }
                var length = sb.Length;
                // Drops the trailing '|'. For example, elements a=1 and b=2 give "a|1|b|2". A root
                // without leaf elements leaves the builder empty, so the length passed here is -1.
                return sb.ToString(0, length - 1);
            }

            internal static string DecodeLicenseString(string licenseString)
            {
                try
                {
                    XmlDocument d = new XmlDocument();
                    d.XmlResolver = null;
                    d.LoadXml(licenseString);
                    return GetLicenseString(d);
                }
                catch (Exception)
                {
                    return null;
                }
            }

        }

		private static readonly string ENTER_LICENSE_KEY = ShiftByOne("Mn khbdmrd ehkd entmc!");
    }
}
