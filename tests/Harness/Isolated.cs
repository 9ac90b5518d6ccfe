using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytaZo.Tests
{
    /// <summary>
    /// Runs one start of the program in a fresh load context, so the scripts' static state (as in
    /// a new process) does not leak from one start into the next. The body is a public static
    /// method of the test class; its arguments must be strings or other plain values.
    /// </summary>
    public static class Isolated
    {
        public static void Run(Type type, string method, params object[] args)
        {
            var context = new Context();
            try
            {
                var assembly = context.LoadFromAssemblyPath(type.Assembly.Location);
                var body = assembly.GetType(type.FullName!)!.GetMethod(method, BindingFlags.Public | BindingFlags.Static)!;
                body.Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
            }
            finally
            {
                context.Unload();
            }
        }

        private class Context : AssemblyLoadContext
        {
            private static readonly string Folder = Path.GetDirectoryName(typeof(Isolated).Assembly.Location)!;

            public Context() : base(isCollectible: true) { }

            protected override Assembly Load(AssemblyName name)
            {
                // xunit stays shared, so assertions still reach the runner; everything the
                // program loads from this folder is loaded anew.
                if (name.Name!.StartsWith("xunit") || name.Name.StartsWith("Microsoft.TestPlatform")) return null;
                var path = Path.Combine(Folder, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
