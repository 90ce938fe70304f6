/*
 * Builds a map from controller name to order out of the [SwaggerControllerOrder] attributes of
 * controller types, then turns a controller name into a string key that sorts by order and then by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Gives each controller a sort key from its [SwaggerControllerOrder]; controllers without one come last, by name.
    /// </summary>
    public class SwaggerControllerOrder<T>
    {
        private readonly Dictionary<string, int> orders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public SwaggerControllerOrder(Assembly assembly)
            : this(GetFromAssembly<T>(assembly))
        {
        }

        public SwaggerControllerOrder(IEnumerable<Type> controllers)
        {
            foreach (var controller in controllers)
            {
                var attribute = controller.GetCustomAttribute<SwaggerControllerOrderAttribute>();
                if (attribute == null)
                    continue;

                // Strips the Controller suffix (PickingController becomes Picking) to match the
                // names SortKey receives; lookups ignore case.
                var name = ResolveControllerName(controller.Name);
                // For a duplicate name the first attribute found is kept.
                if (!orders.ContainsKey(name))
                    orders.Add(name, attribute.Order);
            }
        }

        public static IEnumerable<Type> GetFromAssembly<TController>(Assembly assembly)
        {
            if (assembly == null)
                return Enumerable.Empty<Type>();

            // Every type assignable to TController; the first constructor passes T.
            return assembly.GetTypes().Where(c => typeof(TController).IsAssignableFrom(c));
        }

        private static string ResolveControllerName(string name)
        {
            const string suffix = "Controller";
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - suffix.Length);

            return name;
        }

        public string SortKey(string controller)
        {
            int order;
            if (controller == null || !orders.TryGetValue(controller, out order))
                order = int.MaxValue;

            // The order is padded to ten digits so string sorting matches number sorting: order 4
            // for Picking gives "0000000004-Picking", and an unlisted controller gives
            // "2147483647-Name" and so sorts last.
            return $"{order:D10}-{controller}";
        }
    }
}
