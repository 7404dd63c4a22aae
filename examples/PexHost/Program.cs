// Does the test generator's part for the parameterized tests and packages of this repository:
//   PexHost run ASSEMBLY CLASS METHOD [VALUE...]
// calls one [PexMethod] with the given values and prints how the run ended;
//   PexHost fitness OverallMinFitnessValueForAllTargets|AlternateForTargets ROUNDROBIN VALUE...
// explores 001's ExternalMethodsReturnValueTest under 004's fitness package (Fitness.cs);
//   PexHost exclude FRAMES COVERED NODES [FRAMES COVERED NODES...]
// explores 009's SearchStrategyTest.TestExclude under 009's packages (Exclude.cs).
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Pex.Framework;
using Microsoft.Pex.Framework.Validation;

namespace PexHost
{
    public static class Program
    {
        /// <summary>
        /// Methods are found whatever their visibility and whether static or instance, so a private
        /// [PexMethod] or factory method is still reached by Run and Convert.
        /// </summary>
        const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static int Main(string[] args)
        {
            // Each mode checks its argument count before reading args. Any other first word, or
            // too few arguments, falls through to the usage text and exit code 1.
            if (args.Length >= 4 && args[0] == "run")
            {
                Console.WriteLine(Run(Assembly.LoadFrom(args[1]), args[2], args[3], args.Skip(4).ToArray()));
                return 0;
            }
            if (args.Length >= 3 && args[0] == "fitness")
            {
                // args[1] must name a PexFitnessStrategyKind member, args[2] must parse as a bool,
                // and every later argument must parse as an int; a parse failure throws out of
                // Main uncaught.
                Fitness.Explore((Microsoft.Pex.Fitness.Interfaces.PexFitnessStrategyKind)Enum.Parse(typeof(Microsoft.Pex.Fitness.Interfaces.PexFitnessStrategyKind), args[1]),
                    bool.Parse(args[2]), args.Skip(3).Select(int.Parse).ToArray(), Console.Out);
                return 0;
            }
            // Four arguments are the least that hold one whole FRAMES COVERED NODES triple;
            // Exclude.Explore skips a trailing incomplete triple.
            if (args.Length >= 4 && args[0] == "exclude")
            {
                Exclude.Explore(args.Skip(1).ToArray(), Console.Out);
                return 0;
            }
            Console.WriteLine("usage: PexHost run ASSEMBLY CLASS METHOD [VALUE...]");
            Console.WriteLine("       PexHost fitness STRATEGY ROUNDROBIN VALUE...");
            Console.WriteLine("       PexHost exclude FRAMES COVERED NODES [FRAMES COVERED NODES...]");
            return 1;
        }

        /// <summary>Calls the [PexMethod] of the [PexClass] with the values and tells how it ended.</summary>
        public static string Run(Assembly assembly, string className, string methodName, string[] values)
        {
            // A class matches by full or simple name. First throws when nothing matches, as does
            // the method lookup when no method of that name carries [PexMethod].
            Type fixture = assembly.GetTypes().First(t => t.FullName == className || t.Name == className);
            MethodInfo method = fixture.GetMethods(AnyMember)
                .First(m => m.Name == methodName && m.IsDefined(typeof(PexMethodAttribute), false));
            // next is one cursor shared by every Convert call for this invocation, so parameters,
            // and any factory parameters, take values left to right; too few values throws
            // IndexOutOfRangeException, which the catch below does not handle.
            int next = 0;
            try
            {
                object[] arguments = method.GetParameters().Select(p => Convert(assembly, p.ParameterType, values, ref next)).ToArray();
                // Passing true lets a fixture with only a nonpublic parameterless constructor
                // still be created.
                object instance = method.IsStatic ? null : Activator.CreateInstance(fixture, true);
                object result = method.Invoke(instance, arguments);
                return method.ReturnType == typeof(void) ? "passed" : "passed, result: " + result;
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps exceptions thrown by the invoked method, a factory or the
                // fixture constructor, so only those land here; conversion errors escape.
                return Outcome(fixture, e.InnerException);
            }
        }

        static string Outcome(Type fixture, Exception e)
        {
            // Wrappers are peeled recursively, so an exception raised through several reflective
            // calls is judged by its innermost cause.
            if (e is TargetInvocationException)
                return Outcome(fixture, e.InnerException);
            // A failed assumption means the values were out of the method's scope, so the run is
            // reported as discarded, not failed.
            if (e is PexAssumeFailedException)
                return "discarded: " + e.Message;
            string described = e.GetType().FullName + ": " + e.Message;
            var under = (PexClassAttribute)fixture.GetCustomAttribute(typeof(PexClassAttribute));
            // TargetSite is the method that threw, so an exception raised in a helper called by
            // the type under test does not count as coming from it.
            bool fromTypeUnderTest = under != null && under.TypeUnderTest != null && e.TargetSite != null
                && e.TargetSite.DeclaringType == under.TypeUnderTest;
            bool allowed = fixture.GetCustomAttributes<PexAllowedExceptionFromTypeUnderTestAttribute>().Any(a =>
                a.ExceptionType == e.GetType() || (a.AcceptExceptionSubtypes && a.ExceptionType.IsInstanceOfType(e)));
            // Both tests must hold: a listed exception thrown outside the type under test, or an
            // unlisted one thrown inside it, is reported as failed.
            return (fromTypeUnderTest && allowed ? "allowed exception: " : "failed: ") + described;
        }

        /// <summary>Builds a value of the type from the values left, through a factory method where the assembly has one.</summary>
        static object Convert(Assembly assembly, Type type, string[] values, ref int next)
        {
            // The first method in the assembly with a [PexFactoryMethod] for exactly this type
            // wins. The lookup runs for every value, array elements included, so a factory for int
            // also takes over each int element.
            MethodInfo factory = assembly.GetTypes().SelectMany(t => t.GetMethods(AnyMember))
                .FirstOrDefault(m => m.GetCustomAttributes<PexFactoryMethodAttribute>().Any(a => a.FactoredType == type));
            if (factory != null)
            {
                var arguments = new object[factory.GetParameters().Length];
                // Factory parameters are converted recursively from the same cursor: a factory
                // taking two ints consumes two values. It is invoked with no target, so it must be
                // static.
                for (int i = 0; i < arguments.Length; i++)
                    arguments[i] = Convert(assembly, factory.GetParameters()[i].ParameterType, values, ref next);
                return factory.Invoke(null, arguments);
            }
            string text = values[next++];
            if (type.IsArray)
            {
                // An array takes one value split on commas, and an empty value gives an empty
                // array. Each element is converted from its own one-item list, so an element can
                // use only its own item: "1,2,3" for int[] gives {1, 2, 3}.
                string[] items = text.Length == 0 ? new string[0] : text.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    int one = 0;
                    array.SetValue(Convert(assembly, type.GetElementType(), new[] { items[i] }, ref one), i);
                }
                return array;
            }
            // Both string and object parameters receive the raw text unchanged.
            if (type == typeof(object) || type == typeof(string))
                return text;
            // Other types go through IConvertible, so "42" becomes 42 for an int and "true"
            // becomes true for a bool.
            return System.Convert.ChangeType(text, type);
        }
    }
}
