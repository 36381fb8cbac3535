/*
 * Reflection shortcuts for loading assemblies and types by name, running static constructors, and
 * finding and calling public members. Invoker binds once to a constructor or method found by
 * argument types and later calls it with the target object it was given. Lookups return null when
 * nothing matches, and LoadAssembly and LoadType turn load failures into null.
 */
namespace QuateDex.Util {
	using System;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	public static class ReflectionHelper {
		public class Invoker {
			protected MethodBase Info {
				get;
				private set;
			}
			protected Object Object {
				get;
				private set;
			}
			public Invoker (Object o, String methodName, params Type[] argumentTypes)
				: this (o.GetType (), o, methodName, argumentTypes) {
				
			}
			public Invoker (Type t, String methodName, params Type[] argumentTypes)
				: this (t, null, methodName, argumentTypes) {
				
			}
			public Invoker(Type t, params Type[] argumentTypes)
				: this(t, null, null, argumentTypes) {

			}

			/// <summary>
			/// A null method name selects a constructor. If nothing matches, ArgumentException is
			/// thrown at construction rather than at Invoke. The Type-based constructors pass a
			/// null object, so they suit static methods and constructors.
			/// </summary>
			protected Invoker (Type t, Object o, String methodName, params Type[] argumentTypes) {
				Object = o;
				MethodBase mi = methodName != null ? ReflectionHelper.FindMethod(t, methodName, argumentTypes) : (MethodBase)ReflectionHelper.FindConstructor(t, argumentTypes);
				this.Info = mi;
				if (null == Info) {
					throw new ArgumentException("A matching method cannot be found.");
				}
			}
			public Object Invoke (params Object[] args) {
				return (typeof(ConstructorInfo).IsInstanceOfType(Info)) ? ReflectionHelper.Construct((ConstructorInfo)Info, args) : ReflectionHelper.Invoke(Object, (MethodInfo)Info, args);
			}
		}

		public static Assembly LoadAssembly(string assemblyName) {
			try {
				bool partialName = !assemblyName.ToLower().Replace(" ", "").Contains(",version=");
				return partialName ? Assembly.LoadWithPartialName(assemblyName) : Assembly.Load(assemblyName);
			}
			catch (Exception) {
				return null;
			}
		}

		public static Type FindType (Assembly assembly, string nameSpace, string typeName, bool ignoreCase) {
			if (null == assembly) {
				return null;
			}
			Type[] types = assembly.GetTypes ();
			foreach (Type t in types) {
				// A null namespace matches only types that have none; otherwise namespace and name
				// are compared with the given case rule, and the first match wins.
				if (((null == nameSpace) && (null == t.Namespace))
					|| ((null != t.Namespace) && (0 == String.Compare (t.Namespace, nameSpace, ignoreCase)))) {
					if (0 == String.Compare (t.Name, typeName, ignoreCase)) {
						return t;
					}
				}
			}
			return null;
		}

		public static Type LoadType(string assemblyName, string nameSpace, string typeName, bool ignoreCase = true) {
			Type t = null;
			try {
				// For "Foo", "A.B" and "C" this first tries "A.B.C,Foo"; if that gives null or
				// throws, the assembly is loaded and scanned by FindType.
				string qualifiedName = nameSpace + "." + typeName + "," + assemblyName;
				t = Type.GetType(qualifiedName, false, ignoreCase);
				if (null != t) {
					return t;
				}
			}
			catch (Exception) {
				// throws an exception if it cannot find the target
			}
			return FindType(LoadAssembly(assemblyName), nameSpace, typeName, ignoreCase);
		}

		public static void InitType (Type t) {
			RuntimeHelpers.RunClassConstructor (t.TypeHandle);
		}

		public static MethodInfo FindMethod (Type t, String methodName, params Type[] argTypes) {
			// Finds only public methods, matched on the given parameter types; passing no types
			// selects a parameterless method.
			return t.GetMethod (methodName, argTypes);
		}

		public static object Invoke (Object o, MethodInfo mi, params Object[] args) {
			return mi.Invoke (o, args);
		}

		public static object Invoke (MethodInfo mi, params Object[] args) {
			return mi.Invoke (null, args);
		}

		public static ConstructorInfo FindConstructor (Type t, params Type[] argTypes) {
			return t.GetConstructor (argTypes);
		}

		public static object Construct (ConstructorInfo ci, params Object[] args) {
			return ci.Invoke (args);
		}

		public static FieldInfo FindField (Type t, String name) {
			return t.GetField (name);
		}

		public static PropertyInfo FindProperty (Type t, String name) {
			return t.GetProperty (name);
		}
	}
}
