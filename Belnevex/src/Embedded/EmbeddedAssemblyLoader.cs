using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Embedded
{
    /// <summary>
    /// Resolves an assembly packed as a manifest resource, and the resources inside it, for the
    /// current AppDomain.
    /// </summary>
    internal class EmbeddedAssemblyLoader
    {
        private static readonly Assembly EmbeddedAssembly;

        /// <summary>
        /// The handlers are registered before Assembly.Load is called. That Load asks for the
        /// resource-named assembly, which only OnAssemblyResolve can supply.
        /// </summary>
        static EmbeddedAssemblyLoader()
        {
            #region ResourceEventHandler
            AppDomain.CurrentDomain.ResourceResolve +=
                new ResolveEventHandler(OnResourceResolve);
            #endregion
            #region EventHandler
            AppDomain.CurrentDomain.AssemblyResolve +=
                new ResolveEventHandler(OnAssemblyResolve);
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string mName = GetResourceName(thisAssembly);
            EmbeddedAssembly = Assembly.Load(mName);
            #endregion
        }
        /// <summary>
        /// Empty on purpose. Calling it forces the static constructor to run.
        /// </summary>
        internal static void Init()
        {
        }
        private static Assembly OnAssemblyResolve(Object sender,
            ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string mName = GetResourceName(thisAssembly);
            // Handles only requests whose name starts with this assembly's simple name followed by
            // '&'. Returning null for everything else lets other resolvers or the default probing
            // continue.
            if (args.Name.StartsWith(mName))
            {
                Stream manifestResourceStream = thisAssembly.GetManifestResourceStream(mName);
                var bytes = ResourceDecoder.Decode(97, manifestResourceStream);
                return Assembly.Load(bytes);
            }

            return null;
        }
        /// <summary>
        /// Takes the simple name from the full name by cutting at the first comma, then appends
        /// '&amp;'.
        /// </summary>
        private static string GetResourceName(Assembly assembly)
        {
            string tempName = assembly.FullName;
            int index = tempName.IndexOf(',');
            if (index >= 0)
            {
                tempName = tempName.Substring(0, index);
            }

            StringBuilder mName_builder = new StringBuilder(tempName);
            mName_builder.Append('&');
            return mName_builder.ToString();
        }
        private static Assembly OnResourceResolve(Object sender,
            ResolveEventArgs args)
        {
            // Returns the packed assembly only if it lists a resource with exactly the requested
            // name. Otherwise it returns null.
            if (EmbeddedAssembly != null)
            {
                string[] manifiestnames = EmbeddedAssembly.GetManifestResourceNames();

                for (int i = 0; i < manifiestnames.Length; i++)
                {
                    if (manifiestnames[i] == args.Name)
                    {
                        return EmbeddedAssembly;
                    }
                }

                return null;
            }
            else
                return EmbeddedAssembly;
        }
    }
}
