// Stands in for Kentico 11 (CMS, CMS.Core, CMS.Helpers, CMS.SiteProvider): a plain stand-in of the host program.
using System;
using System.Linq;
using System.Reflection;

namespace CMS
{
    /// <summary>
    /// Registers the implementation of a type, as Kentico finds it through Service.Resolve.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class RegisterImplementationAttribute : Attribute
    {
        public RegisterImplementationAttribute(Type implementedType, Type implementation)
        {
            ImplementedType = implementedType;
            Implementation = implementation;
        }

        public Type ImplementedType { get; private set; }

        public Type Implementation { get; private set; }
    }
}

namespace CMS.Core
{
    public static class Service
    {
        /// <summary>
        /// Creates the implementation of T that a loaded assembly registers.
        /// </summary>
        public static T Resolve<T>()
        {
            var registration = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetCustomAttributes<RegisterImplementationAttribute>())
                .First(attribute => attribute.ImplementedType == typeof(T));
            return (T)Activator.CreateInstance(registration.Implementation);
        }
    }
}

namespace CMS.Helpers
{
    public static class ValidationHelper
    {
        public static string GetString(object value, string defaultValue)
        {
            return value == null ? defaultValue : value.ToString();
        }
    }

    /// <summary>
    /// The current request, as the host sets it.
    /// </summary>
    public static class RequestContext
    {
        public static string CurrentDomain { get; set; }

        public static string CurrentScheme { get; set; }
    }
}

namespace CMS.SiteProvider
{
    /// <summary>
    /// The current site, as the host sets it.
    /// </summary>
    public static class SiteContext
    {
        public static int CurrentSiteID { get; set; }
    }
}
