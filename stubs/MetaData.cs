// Stand-in for the CLR's unmanaged metadata API (the metadata dispenser, IMetaDataImport and
// IMetaDataAssemblyImport), a COM server of Windows' .NET Framework that this machine lacks.
// Only the members that CorAssembly calls, in the forms of its calls; the file is read through
// System.Reflection.Metadata, and tokens are the file's own metadata tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace LISTSP
{
	/// <summary>
	/// Holds only the four version numbers, whereas the real ASSEMBLYMETADATA also carries locale,
	/// processor and operating-system fields.
	/// </summary>
	public struct ASSEMBLYMETADATA
	{
		public ushort usMajorVersion;
		public ushort usMinorVersion;
		public ushort usBuildNumber;
		public ushort usRevisionNumber;
	}

	/// <summary>The P/Invoke mapping flags of ECMA-335 (II.23.1.8).</summary>
	[Flags]
	public enum CorPinvokeMap : uint
	{
		/// <summary>
		/// The real enumeration names more bits than these, such as the best-fit and
		/// unmappable-character ones. Casting the raw attributes still keeps those bits, but
		/// without names.
		/// </summary>
		NoMangle = 0x0001,
		CharSetAnsi = 0x0002,
		CharSetUnicode = 0x0004,
		CharSetAuto = 0x0006,
		SupportsLastError = 0x0040,
		CallConvPlatformapi = 0x0100,
		CallConvCdecl = 0x0200,
		CallConvStdcall = 0x0300,
		CallConvThiscall = 0x0400,
		CallConvFastcall = 0x0500
	}

	public interface IMetadataDispenserEx
	{
		void OpenScope(string szScope, uint dwOpenFlags, ref Guid riid, out object ppIUnk);
	}

	public class CorMetaDataDispenserExClass : IMetadataDispenserEx
	{
		/// <summary>Hands back one object that is both import interfaces, whichever is asked for.</summary>
		public void OpenScope(string szScope, uint dwOpenFlags, ref Guid riid, out object ppIUnk)
		{
			// dwOpenFlags and riid are ignored, so every call opens the file for reading only. The
			// real dispenser honours the open flags and returns the interface that riid names.
			ppIUnk = new MetaDataImport(new PEReader(File.OpenRead(szScope), PEStreamOptions.PrefetchEntireImage));
		}
	}

	public interface IMetaDataImport
	{
		void CloseEnum(uint hEnum);
		void EnumUserStrings(ref uint phEnum, uint[] rStrings, uint cMax, out uint pcStrings);
		void GetUserString(uint stk, char[] szString, uint cchString, out uint pchString);
		void EnumTypeRefs(ref uint phEnum, uint[] rTypeRefs, uint cMax, out uint pcTypeRefs);
		void GetTypeRefProps(uint tr, out uint ptkResolutionScope, char[] szName, uint cchName, out uint pchName);
		void EnumModuleRefs(ref uint phEnum, uint[] rModuleRefs, uint cMax, out uint pcModuleRefs);
		void GetModuleRefProps(uint mur, char[] szName, uint cchName, out uint pchName);
		void EnumTypeDefs(ref uint phEnum, uint[] rTypeDefs, uint cMax, out uint pcTypeDefs);
		void GetTypeDefProps(uint td, char[] szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags, out uint ptkExtends);
		void EnumMethods(ref uint phEnum, uint cl, uint[] rMethods, uint cMax, out uint pcTokens);
		void GetMethodProps(uint mb, out uint pClass, char[] szMethod, uint cchMethod, out uint pchMethod, out uint pdwAttr, out IntPtr ppvSigBlob, out uint pcbSigBlob, out uint pulCodeRVA, out uint pdwImplFlags);
		void GetPinvokeMap(uint tk, out CorPinvokeMap pdwMappingFlags, char[] szImportName, uint cchImportName, out uint pchImportName, out uint pmrImportDLL);
	}

	public interface IMetaDataAssemblyImport
	{
		void CloseEnum(uint hEnum);
		void EnumAssemblyRefs(ref uint phEnum, uint[] rAssemblyRefs, uint cMax, out uint pcTokens);
		void GetAssemblyRefProps(uint mdar, ref IntPtr ppbPublicKeyOrToken, out uint pcbPublicKeyOrToken, char[] szName, uint cchName, out uint pchName, ref ASSEMBLYMETADATA pMetaData, ref IntPtr ppbHashValue, out uint pcbHashValue, out uint pdwAssemblyRefFlags);
		void EnumExportedTypes(ref uint phEnum, uint[] rExportedTypes, uint cMax, out uint pcTokens);
		void GetExportedTypeProps(uint mdct, char[] szName, uint cchName, out uint pchName, out uint ptkImplementation, out uint ptkTypeDef, out uint pdwExportedTypeFlags);
		void EnumFiles(ref uint phEnum, uint[] rFiles, uint cMax, out uint pcTokens);
		void GetFileProps(uint mdf, char[] szName, uint cchName, out uint pchName, out IntPtr ppbHashValue, out uint pcbHashValue, out uint pdwFileFlags);
		void EnumManifestResources(ref uint phEnum, uint[] rManifestResources, uint cMax, out uint pcTokens);
		void GetManifestResourceProps(uint mdmr, char[] szName, uint cchName, out uint pchName, out uint ptkImplementation, out uint pdwOffset, out uint pdwResourceFlags);
	}

	/// <summary>One opened file, seen through both import interfaces.</summary>
	internal class MetaDataImport : IMetaDataImport, IMetaDataAssemblyImport
	{
		private readonly PEReader peReader;
		private readonly MetadataReader reader;
		private readonly Dictionary<uint, Queue<uint>> enums = new Dictionary<uint, Queue<uint>>();
		private uint lastEnum;

		public MetaDataImport(PEReader peReader)
		{
			this.peReader = peReader;
			reader = peReader.GetMetadataReader();
		}

		/// <summary>
		/// A handle of 0 opens a new enumeration over the given tokens; any other handle continues
		/// the enumeration that it carries. Hands out up to cMax tokens; a count of 0 ends it.
		/// </summary>
		private void Enum(ref uint hEnum, Func<IEnumerable<int>> tokens, uint[] rTokens, uint cMax, out uint count)
		{
			if (hEnum == 0)
			{
				hEnum = ++lastEnum;
				enums[hEnum] = new Queue<uint>(tokens().Select(token => (uint)token));
			}
			Queue<uint> queue = enums[hEnum];
			for (count = 0; count < cMax && queue.Count > 0; count++)
			{
				rTokens[count] = queue.Dequeue();
			}
		}

		private IEnumerable<int> Rows(TableIndex table)
		{
			return Enumerable.Range(1, reader.GetTableRowCount(table)).Select(row => MetadataTokens.GetToken(MetadataTokens.EntityHandle(table, row)));
		}

		private static EntityHandle Handle(uint token)
		{
			return MetadataTokens.EntityHandle((int)token);
		}

		/// <summary>Writes a name null-terminated; its count includes the null.</summary>
		private static void Name(string name, char[] szName, uint cchName, out uint pchName)
		{
			pchName = (uint)name.Length + 1;
			// A cchName of 0 makes copied -1 and throws, and a null szName also throws. The real
			// API accepts both and then only reports the needed length in pchName.
			int copied = Math.Min(name.Length, (int)cchName - 1);
			name.CopyTo(0, szName, 0, copied);
			szName[copied] = '\0';
		}

		private string FullName(StringHandle nameSpace, StringHandle name)
		{
			string prefix = reader.GetString(nameSpace);
			return (prefix == "" ? "" : prefix + ".") + reader.GetString(name);
		}

		private unsafe IntPtr Blob(BlobHandle blob, out uint length)
		{
			BlobReader blobReader = reader.GetBlobReader(blob);
			length = (uint)blobReader.Length;
			return (IntPtr)blobReader.StartPointer;
		}

		public void CloseEnum(uint hEnum)
		{
			enums.Remove(hEnum);
		}

		public void EnumUserStrings(ref uint phEnum, uint[] rStrings, uint cMax, out uint pcStrings)
		{
			Enum(ref phEnum, UserStrings, rStrings, cMax, out pcStrings);
		}

		private IEnumerable<int> UserStrings()
		{
			for (UserStringHandle handle = reader.GetNextHandle(default(UserStringHandle)); !handle.IsNil; handle = reader.GetNextHandle(handle))
			{
				yield return MetadataTokens.GetToken(handle);
			}
		}

		/// <summary>Writes the string with its own length and no terminator.</summary>
		public void GetUserString(uint stk, char[] szString, uint cchString, out uint pchString)
		{
			string value = reader.GetUserString((UserStringHandle)MetadataTokens.Handle((int)stk));
			pchString = (uint)value.Length;
			// A null szString throws here, even when cchString is 0. The real GetUserString
			// accepts a null buffer and then only reports the length.
			value.CopyTo(0, szString, 0, Math.Min(value.Length, (int)cchString));
		}

		public void EnumTypeRefs(ref uint phEnum, uint[] rTypeRefs, uint cMax, out uint pcTypeRefs)
		{
			Enum(ref phEnum, () => Rows(TableIndex.TypeRef), rTypeRefs, cMax, out pcTypeRefs);
		}

		public void GetTypeRefProps(uint tr, out uint ptkResolutionScope, char[] szName, uint cchName, out uint pchName)
		{
			TypeReference typeRef = reader.GetTypeReference((TypeReferenceHandle)Handle(tr));
			ptkResolutionScope = (uint)MetadataTokens.GetToken(typeRef.ResolutionScope);
			Name(FullName(typeRef.Namespace, typeRef.Name), szName, cchName, out pchName);
		}

		public void EnumModuleRefs(ref uint phEnum, uint[] rModuleRefs, uint cMax, out uint pcModuleRefs)
		{
			Enum(ref phEnum, () => Rows(TableIndex.ModuleRef), rModuleRefs, cMax, out pcModuleRefs);
		}

		/// <summary>Leaves the count at 0 for a token that is no module reference.</summary>
		public void GetModuleRefProps(uint mur, char[] szName, uint cchName, out uint pchName)
		{
			pchName = 0;
			if (Handle(mur).Kind == HandleKind.ModuleReference)
			{
				Name(reader.GetString(reader.GetModuleReference((ModuleReferenceHandle)Handle(mur)).Name), szName, cchName, out pchName);
			}
		}

		/// <summary>Leaves out the first row, the &lt;Module&gt; type that holds global members.</summary>
		public void EnumTypeDefs(ref uint phEnum, uint[] rTypeDefs, uint cMax, out uint pcTypeDefs)
		{
			Enum(ref phEnum, () => Rows(TableIndex.TypeDef).Skip(1), rTypeDefs, cMax, out pcTypeDefs);
		}

		public void GetTypeDefProps(uint td, char[] szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags, out uint ptkExtends)
		{
			TypeDefinition typeDef = reader.GetTypeDefinition((TypeDefinitionHandle)Handle(td));
			Name(FullName(typeDef.Namespace, typeDef.Name), szTypeDef, cchTypeDef, out pchTypeDef);
			pdwTypeDefFlags = (uint)typeDef.Attributes;
			ptkExtends = (uint)MetadataTokens.GetToken(typeDef.BaseType);
		}

		public void EnumMethods(ref uint phEnum, uint cl, uint[] rMethods, uint cMax, out uint pcTokens)
		{
			Enum(ref phEnum, () => reader.GetTypeDefinition((TypeDefinitionHandle)Handle(cl)).GetMethods().Select(method => MetadataTokens.GetToken(method)), rMethods, cMax, out pcTokens);
		}

		public void GetMethodProps(uint mb, out uint pClass, char[] szMethod, uint cchMethod, out uint pchMethod, out uint pdwAttr, out IntPtr ppvSigBlob, out uint pcbSigBlob, out uint pulCodeRVA, out uint pdwImplFlags)
		{
			MethodDefinition method = reader.GetMethodDefinition((MethodDefinitionHandle)Handle(mb));
			pClass = (uint)MetadataTokens.GetToken(method.GetDeclaringType());
			Name(reader.GetString(method.Name), szMethod, cchMethod, out pchMethod);
			pdwAttr = (uint)method.Attributes;
			ppvSigBlob = Blob(method.Signature, out pcbSigBlob);
			pulCodeRVA = (uint)method.RelativeVirtualAddress;
			pdwImplFlags = (uint)method.ImplAttributes;
		}

		public void GetPinvokeMap(uint tk, out CorPinvokeMap pdwMappingFlags, char[] szImportName, uint cchImportName, out uint pchImportName, out uint pmrImportDLL)
		{
			// Only method-definition tokens pass this cast, and any other token throws. The real
			// GetPinvokeMap also accepts field-definition tokens.
			MethodImport import = reader.GetMethodDefinition((MethodDefinitionHandle)Handle(tk)).GetImport();
			pdwMappingFlags = (CorPinvokeMap)import.Attributes;
			Name(reader.GetString(import.Name), szImportName, cchImportName, out pchImportName);
			pmrImportDLL = (uint)MetadataTokens.GetToken(import.Module);
		}

		public void EnumAssemblyRefs(ref uint phEnum, uint[] rAssemblyRefs, uint cMax, out uint pcTokens)
		{
			Enum(ref phEnum, () => Rows(TableIndex.AssemblyRef), rAssemblyRefs, cMax, out pcTokens);
		}

		/// <summary>Leaves the name's count at 0 for a token that is no assembly reference.</summary>
		public void GetAssemblyRefProps(uint mdar, ref IntPtr ppbPublicKeyOrToken, out uint pcbPublicKeyOrToken, char[] szName, uint cchName, out uint pchName, ref ASSEMBLYMETADATA pMetaData, ref IntPtr ppbHashValue, out uint pcbHashValue, out uint pdwAssemblyRefFlags)
		{
			pcbPublicKeyOrToken = pchName = pcbHashValue = pdwAssemblyRefFlags = 0;
			if (Handle(mdar).Kind != HandleKind.AssemblyReference)
			{
				return;
			}
			AssemblyReference assemblyRef = reader.GetAssemblyReference((AssemblyReferenceHandle)Handle(mdar));
			ppbPublicKeyOrToken = Blob(assemblyRef.PublicKeyOrToken, out pcbPublicKeyOrToken);
			Name(reader.GetString(assemblyRef.Name), szName, cchName, out pchName);
			pMetaData.usMajorVersion = (ushort)assemblyRef.Version.Major;
			pMetaData.usMinorVersion = (ushort)assemblyRef.Version.Minor;
			pMetaData.usBuildNumber = (ushort)assemblyRef.Version.Build;
			pMetaData.usRevisionNumber = (ushort)assemblyRef.Version.Revision;
			ppbHashValue = Blob(assemblyRef.HashValue, out pcbHashValue);
			pdwAssemblyRefFlags = (uint)assemblyRef.Flags;
		}

		public void EnumExportedTypes(ref uint phEnum, uint[] rExportedTypes, uint cMax, out uint pcTokens)
		{
			Enum(ref phEnum, () => Rows(TableIndex.ExportedType), rExportedTypes, cMax, out pcTokens);
		}

		public void GetExportedTypeProps(uint mdct, char[] szName, uint cchName, out uint pchName, out uint ptkImplementation, out uint ptkTypeDef, out uint pdwExportedTypeFlags)
		{
			ExportedType exportedType = reader.GetExportedType((ExportedTypeHandle)Handle(mdct));
			Name(FullName(exportedType.Namespace, exportedType.Name), szName, cchName, out pchName);
			ptkImplementation = (uint)MetadataTokens.GetToken(exportedType.Implementation);
			ptkTypeDef = (uint)exportedType.GetTypeDefinitionId();
			pdwExportedTypeFlags = (uint)exportedType.Attributes;
		}

		public void EnumFiles(ref uint phEnum, uint[] rFiles, uint cMax, out uint pcTokens)
		{
			Enum(ref phEnum, () => Rows(TableIndex.File), rFiles, cMax, out pcTokens);
		}

		public void GetFileProps(uint mdf, char[] szName, uint cchName, out uint pchName, out IntPtr ppbHashValue, out uint pcbHashValue, out uint pdwFileFlags)
		{
			AssemblyFile file = reader.GetAssemblyFile((AssemblyFileHandle)Handle(mdf));
			Name(reader.GetString(file.Name), szName, cchName, out pchName);
			ppbHashValue = Blob(file.HashValue, out pcbHashValue);
			pdwFileFlags = file.ContainsMetadata ? 0u : 1u;
		}

		public void EnumManifestResources(ref uint phEnum, uint[] rManifestResources, uint cMax, out uint pcTokens)
		{
			Enum(ref phEnum, () => Rows(TableIndex.ManifestResource), rManifestResources, cMax, out pcTokens);
		}

		public void GetManifestResourceProps(uint mdmr, char[] szName, uint cchName, out uint pchName, out uint ptkImplementation, out uint pdwOffset, out uint pdwResourceFlags)
		{
			ManifestResource resource = reader.GetManifestResource((ManifestResourceHandle)Handle(mdmr));
			Name(reader.GetString(resource.Name), szName, cchName, out pchName);
			ptkImplementation = (uint)MetadataTokens.GetToken(resource.Implementation);
			pdwOffset = (uint)resource.Offset;
			pdwResourceFlags = (uint)resource.Attributes;
		}
	}
}
