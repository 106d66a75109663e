using System;
using System.Reflection;

internal sealed class TypeResolver
{
  private static Module nz;
  private static ModuleHandle oa;
  internal static Type ResolveType(TypeSignature l, GenericContext s = null)
  {
    Type _ = null;
    if (l.Kind == TypeKind.Type)
    {
      if (((SignatureBase)l).Packed == 0)
      {
        _ = GetTypeByName(l);
      }
      else
      {
        RuntimeTypeHandle dt = oa.ResolveTypeHandle(((SignatureBase)l).Packed);
        _ = Type.GetTypeFromHandle(dt);
      }
    }
    else if (l.IsGeneric)
    {
      GenericArgumentsSignature xj = (GenericArgumentsSignature)(object)l;
      Type yz = ResolveType(((WrapperSignature)xj).Inner, s);
      _ = yz.MakeGenericType(ResolveTypes(xj.Arguments, s));
    }
    else if (l.IsNamed)
    {
      if (s?.Method == null)
      {
        throw new InvalidOperationException(string.Format(StringDecoder.Decode("UH_[b1(t", 60728), l.DisplayName));
      }
      NamedSignature xs = (NamedSignature)(object)l;
      if (xs.Payload is TypeSignature)
      {
        Type[] yp = s.Method.DeclaringType.GetGenericArguments();
        _ = yp[xs.Tag];
      }
      else if (xs.Payload is FlaggedSignature)
      {
        Type[] yr = s.Method.GetGenericArguments();
        _ = yr[xs.Tag];
      }
    }
    else if (l.IsRanked)
    {
      ArrayRankSuffix yt = (ArrayRankSuffix)(object)l;
      _ = ResolveType(((WrapperSignature)yt).Inner, s);
      bool yu = yt.Rank > 1;
      if (yu)
      {
        _ = _.MakeArrayType(yt.Rank);
      }
      else
      {
        _ = _.MakeArrayType();
      }
    }
    else if (l.IsPointer)
    {
      PointerSignature yw = (PointerSignature)(object)l;
      _ = ResolveType(yw.Inner, s).MakeByRefType();
    }
    else if (l.IsArray)
    {
      ArraySignature yy = (ArraySignature)(object)l;
      _ = ResolveType(yy.Inner, s).MakePointerType();
    }
    return _;
  }
  internal static Type GetTypeByName(TypeSignature l)
  {
    object _ = Type.GetType(l.DisplayName);
    if (_ == null)
    {
      _ = Type.GetType(l.Text);
      if (_ == null && l.Text != StringDecoder.Decode(l: "UH_6", s: 63142))
      {
        throw new InvalidOperationException(string.Format(StringDecoder.Decode(l: "Qsb.%r'\u001a", s: 62890), l.DisplayName));
      }
    }
    return (Type)_;
  }
  internal static Type[] ResolveTypes(TypeSignature[] l, GenericContext s = null)
  {
    Type[] _ = new Type[l.Length];
    for (int i = 0; i < l.Length; i++)
    {
      _[i] = ResolveType(l[i], s);
    }
    return _;
  }
  private static Assembly oe(object l, ResolveEventArgs s)
  {
    Assembly _ = typeof(AssemblyMarker).Assembly;
    if (s.Name == _.FullName)
    {
      return _;
    }
    return null;
  }
  static TypeResolver()
  {
    AppDomain.CurrentDomain.AssemblyResolve += oe;
    nz = typeof(TypeResolver).Assembly.ManifestModule;
    oa = nz.ModuleHandle;
  }
}
