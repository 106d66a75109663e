/*
 * Reflection binder that picks fields, methods and properties by exact type equality rather than
 * assignability. It can also require a return type and build generic methods from given type
 * arguments. The constructors set returnType and genericParameters. genericMethodRequested then
 * decides whether only generic method definitions or only non-generic methods are candidates. Each
 * selector returns the first candidate that passes every check, and arguments are never converted
 * or reordered.
 */
using System;

using System.Globalization;

using System.Reflection;

internal sealed class TypeArgumentBinder : Binder
{
	public TypeArgumentBinder()
	{
	}

	public TypeArgumentBinder(Type returnType)
	{
		this.returnType = returnType;
	}

	public TypeArgumentBinder(Type returnType, Type[] genericParameters)
	{
		this.returnType = returnType;
		this.genericParameters = genericParameters;
		// Only a non-empty array requests a generic method. A null or empty array, like the other
		// constructors, restricts matching to non-generic methods.
		this.genericMethodRequested = (genericParameters != null && genericParameters.Length != 0);
	}

	public override FieldInfo BindToField(BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture)
	{
		for (int i = 0; i < match.Length; i++)
		{
			// The value must be non-null, and the field type must equal its runtime type exactly,
			// so a base-class or interface field type does not match.
			if (match[i].FieldType.Equals(value.GetType()))
			{
				return match[i];
			}
		}
		return null;
	}

	public override MethodBase BindToMethod(BindingFlags bindingAttr, MethodBase[] match, ref object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state)
	{
		state = null;
		for (int i = 0; i < match.Length; i++)
		{
			MethodBase methodBase = match[i];
			// Matching uses the runtime types of args, and state stays null because
			// ReorderArgumentArray does nothing.
			if (this.genericMethodRequested == methodBase.IsGenericMethodDefinition)
			{
				if (this.MatchParameterTypes(methodBase.GetParameters(), args))
				{
					return methodBase;
				}
			}
		}
		return null;
	}

	public override object ChangeType(object value, Type type, CultureInfo culture)
	{
		try
		{
			// Only InvalidCastException becomes null; other failures from Convert.ChangeType, such
			// as format or overflow errors, still propagate.
			return Convert.ChangeType(value, type);
		}
		catch (InvalidCastException)
		{
			return null;
		}
	}

	public override void ReorderArgumentArray(ref object[] args, object state)
	{
	}

	public override MethodBase SelectMethod(BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers)
	{
		MethodBase result = null;
		for (int i = 0; i < match.Length; i++)
		{
			MethodBase methodBase = match[i];
			bool isCandidate = this.genericMethodRequested == methodBase.IsGenericMethodDefinition;
			if (isCandidate && this.genericMethodRequested)
			{
				Type[] genericArguments = methodBase.GetGenericArguments();
				isCandidate = (genericArguments.Length == this.genericParameters.Length);
			}
			if (isCandidate)
			{
				MethodInfo methodInfo = methodBase as MethodInfo;
				if (methodInfo != null)
				{
					if (this.genericMethodRequested)
					{
						try
						{
							// Building with {int} turns T Foo<T>(T) into int Foo(int). A
							// constraint violation throws and skips the candidate. The return and
							// parameter checks then use the built method, and that built method is
							// what gets returned.
							methodBase = (methodInfo = methodInfo.MakeGenericMethod(this.genericParameters));
						}
						catch (Exception)
						{
							continue;
						}
					}
					if (this.returnType != null && !methodInfo.ReturnType.Equals(this.returnType))
					{
						continue;
					}
				}
				if (MatchParameterTypes(methodBase.GetParameters(), types))
				{
					result = methodBase;
					break;
				}
			}
		}
		return result;
	}

	public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type returnType, Type[] indexes, ParameterModifier[] modifiers)
	{
		PropertyInfo result = null;
		for (int i = 0; i < match.Length; i++)
		{
			PropertyInfo propertyInfo = match[i];
			// The property type must equal returnType exactly, so a null returnType matches
			// nothing. A non-indexed property needs an empty indexes array.
			bool isMatch = match[i].PropertyType.Equals(returnType);
			if (isMatch)
			{
				ParameterInfo[] indexParameters = propertyInfo.GetIndexParameters();
				isMatch = MatchParameterTypes(indexParameters, indexes);
				if (isMatch)
				{
					result = propertyInfo;
					break;
				}
			}
		}
		return result;
	}

	private bool MatchParameterTypes(ParameterInfo[] parameters, object[] args)
	{
		if (parameters.Length != args.Length)
		{
			return false;
		}
		for (int i = 0; i < parameters.Length; i++)
		{
			// A null argument fits a reference or Nullable<T> parameter but not a plain value
			// type. Otherwise the runtime type must equal the parameter type, so a boxed int does
			// not fit a long parameter.
			if (args[i] == null ? parameters[i].ParameterType.IsValueType && Nullable.GetUnderlyingType(parameters[i].ParameterType) == null : !parameters[i].ParameterType.Equals(args[i].GetType()))
			{
				return false;
			}
		}
		return true;
	}

	private static bool MatchParameterTypes(ParameterInfo[] parameters, Type[] args)
	{
		if (parameters.Length != args.Length)
		{
			return false;
		}
		for (int i = 0; i < parameters.Length; i++)
		{
			// Exact equality only, so a by-ref parameter such as int& does not match int.
			if (!parameters[i].ParameterType.Equals(args[i]))
			{
				return false;
			}
		}
		return true;
	}

	private Type returnType;

	private Type[] genericParameters;

	private bool genericMethodRequested;
}
