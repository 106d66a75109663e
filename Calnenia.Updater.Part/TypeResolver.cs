/*
 * Turns a tree of type signatures into runtime Types, recursing into inner and argument signatures
 * with the same GenericContext. The tests run in a fixed order and the first match decides; a
 * signature matching none gives null. The static constructor runs before first use, hooking
 * AssemblyResolve and caching this assembly's manifest module so packed tokens resolve against it.
 */
using System;
using System.Reflection;

internal sealed class TypeResolver
{
  private static Module _Module;
  private static ModuleHandle _ModuleHandle;
  internal static Type ResolveType(TypeSignature signature, GenericContext context = null)
  {
    Type result = null;
    if (signature.Kind == TypeKind.Type)
    {
      // A nonzero Packed is a metadata token resolved in this assembly's module; zero falls back
      // to lookup by name.
      if (signature.Packed == 0)
      {
        result = GetTypeByName(signature);
      }
      else
      {
        result = Type.GetTypeFromHandle(_ModuleHandle.ResolveTypeHandle(signature.Packed));
      }
    }
    else if (signature.IsGeneric)
    {
      GenericArgumentsSignature genericSignature = (GenericArgumentsSignature)signature;
      result = ResolveType(genericSignature.Inner, context).MakeGenericType(ResolveTypes(genericSignature.Arguments, context));
    }
    else if (signature.IsNamed)
    {
      // Generic parameters need a method to take their arguments from, so a missing context or
      // Method throws.
      if (context?.Method == null)
      {
        throw new InvalidOperationException(string.Format(StringDecoder.Decode("UH_[b1(t", 60728), signature.DisplayName));
      }
      NamedSignature namedSignature = (NamedSignature)signature;
      // Tag indexes the declaring type's generic arguments when Payload is a TypeSignature and the
      // method's own when it is a FlaggedSignature; any other Payload leaves null, and a Tag out
      // of range throws IndexOutOfRangeException.
      if (namedSignature.Payload is TypeSignature)
      {
        result = context.Method.DeclaringType.GetGenericArguments()[namedSignature.Tag];
      }
      else if (namedSignature.Payload is FlaggedSignature)
      {
        result = context.Method.GetGenericArguments()[namedSignature.Tag];
      }
    }
    else if (signature.IsRanked)
    {
      ArrayRankSuffix rankedSignature = (ArrayRankSuffix)signature;
      result = ResolveType(rankedSignature.Inner, context);
      // Rank 1 takes the parameterless call, since MakeArrayType(1) would give a multidimensional
      // array of rank one rather than a vector.
      if (rankedSignature.Rank > 1)
      {
        result = result.MakeArrayType(rankedSignature.Rank);
      }
      else
      {
        result = result.MakeArrayType();
      }
    }
    else if (signature.IsPointer)
    {
      // IsPointer signatures become by-ref types here, and IsArray signatures below become pointer
      // types.
      PointerSignature pointerSignature = (PointerSignature)signature;
      result = ResolveType(pointerSignature.Inner, context).MakeByRefType();
    }
    else if (signature.IsArray)
    {
      ArraySignature arraySignature = (ArraySignature)signature;
      result = ResolveType(arraySignature.Inner, context).MakePointerType();
    }
    return result;
  }
  internal static Type GetTypeByName(TypeSignature signature)
  {
    // The display name is tried first, then Text; if both miss, one particular Text value returns
    // null and any other throws.
    Type type = Type.GetType(signature.DisplayName);
    if (type == null)
    {
      type = Type.GetType(signature.Text);
      if (type == null && signature.Text != StringDecoder.Decode(text: "UH_6", key: 63142))
      {
        throw new InvalidOperationException(string.Format(StringDecoder.Decode(text: "Qsb.%r'\u001a", key: 62890), signature.DisplayName));
      }
    }
    return type;
  }
  internal static Type[] ResolveTypes(TypeSignature[] signatures, GenericContext context = null)
  {
    Type[] types = new Type[signatures.Length];
    for (int i = 0; i < signatures.Length; i++)
    {
      types[i] = ResolveType(signatures[i], context);
    }
    return types;
  }
  private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
  {
    // Answers a request for this assembly's full name with the loaded assembly, so names referring
    // to it resolve even when normal loading fails; other names are left to other handlers.
    Assembly assembly = typeof(AssemblyMarker).Assembly;
    if (args.Name == assembly.FullName)
    {
      return assembly;
    }
    return null;
  }
  static TypeResolver()
  {
    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    _Module = typeof(TypeResolver).Assembly.ManifestModule;
    _ModuleHandle = _Module.ModuleHandle;
  }
}
