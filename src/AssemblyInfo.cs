using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// アセンブリに関する一般情報は以下の属性セットをとおして制御されます。
// 属性値を変更することでアセンブリ情報を変更してください。
[assembly: AssemblyTitle ("PixelDL 1.0.8.0")]
[assembly: AssemblyDescription ("")]
[assembly: AssemblyConfiguration ("")]
[assembly: AssemblyCompany ("pridavia.com")]
[assembly: AssemblyProduct ("PixelDL")]
[assembly: AssemblyCopyright ("Copyright (c) 2016-2024 pridavia.com")]
[assembly: AssemblyTrademark ("")]
[assembly: AssemblyCulture ("")]

// ComVisible を false に設定すると、その型はこのアセンブリ内で COM コンポーネントから
// 参照不可能になります。COM からこのアセンブリ内の型にアクセスする場合は、
// その型の ComVisible 属性を true に設定してください。
[assembly: ComVisible (false)]

// 次の GUID は、このプロジェクトが COM に公開される場合の、typelib の ID を示します
[assembly: Guid ("bbb32d69-69a8-4993-97fa-9911997faa18")]

// アセンブリのバージョン情報は以下の 4 つの値で構成されています:
//
//      メジャー バージョン
//      マイナー バージョン
//      ビルド番号
//      Revision
//
[assembly: AssemblyVersion ("1.0.8.0")]
[assembly: AssemblyFileVersion ("1.0.8.0")]
[assembly: InternalsVisibleTo ("PixelDL.Tests")]
