// Stand-in for WebActivatorEx: runs the methods named by [assembly: WebActivatorEx.PreApplicationStartMethod]
// in the web application's assemblies before the application starts (through System.Web's own pre-start hook).
using System;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;

[assembly: System.Web.PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), "Run")]

namespace WebActivatorEx
{
    /// <summary>
    /// Only the pre-start attribute exists in this stub; WebActivatorEx also offers post-start and
    /// shutdown attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; }

        public string MethodName { get; }
    }

    public static class ActivationManager
    {
        public static void Run()
        {
            foreach (var assembly in BuildManager.GetReferencedAssemblies().Cast<Assembly>())
            {
                foreach (var attribute in assembly.GetCustomAttributes<PreApplicationStartMethodAttribute>())
                {
                    attribute.Type.GetMethod(attribute.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, null);
                }
            }
        }
    }
}
