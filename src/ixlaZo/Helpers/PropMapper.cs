using System.Linq;
using System.Reflection;

namespace Jitbit.Utils
{
    /// <summary>
    /// Copies the public properties of TInput to the same-named writable public properties of a
    /// new TOutput whose type accepts the value. The property pairs are found once per type pair.
    /// </summary>
    public static class PropMapper<TInput, TOutput> where TOutput : new()
    {
        static readonly (PropertyInfo From, PropertyInfo To)[] _pairs =
            typeof(TInput).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetIndexParameters().Length == 0)
                .Select(p => (From: p, To: typeof(TOutput).GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance)))
                .Where(x => x.To != null && x.To.GetSetMethod() != null && x.To.PropertyType.IsAssignableFrom(x.From.PropertyType))
                .ToArray();

        public static TOutput From(TInput input)
        {
            var output = new TOutput();
            foreach (var (from, to) in _pairs)
            {
                to.SetValue(output, from.GetValue(input));
            }
            return output;
        }
    }
}
