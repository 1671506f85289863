/*
 * Reads the metadata of one assembly file through the unmanaged metadata API and copies names from
 * it into public lists. The constructor opens the same file twice from one dispenser, once for
 * each import interface. It then runs each Fill method to completion and releases both scopes.
 * Every Fill method uses the same loop: an enumeration handle that starts at zero, one token
 * fetched per call until the count comes back zero, a property lookup for each token, and a
 * closing call for the handle. All lists are filled by the time the constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LISTSP 
{
	public class CorAssembly
	{
		/// <summary>
		/// Created with the instance, used only inside the constructor, and dropped at the end of
		/// it.
		/// </summary>
		private IMetadataDispenserEx dispenser
			= new CorMetaDataDispenserExClass();
		private List<string> mModules = new List<string>();
		/// <summary>
		/// Returns the stored list itself rather than a copy, so callers see its entries and can
		/// change them; the other list properties below behave the same way.
		/// </summary>
		public List<string> Modules { get { return mModules; } }
		private List<string> mStrings = new List<string>();
		public List<string> Strings { get { return mStrings; } }
		private List<TypeImport> mImportedTypes = new List<TypeImport>();
		public List<TypeImport> ImportedTypes { get { return mImportedTypes; } }

		private List<string> mExportedTypes = new List<string>();
		public List<string> ExportedTypes { get { return mExportedTypes; } }
		private List<string> mAssemblyRefs = new List<string>();
		public List<string> References { get { return mAssemblyRefs; } }
		private List<string> mFiles = new List<string>();
		public List<string> Files { get { return mFiles; } }
		private List<string> mResources = new List<string>();
		public List<string> Resources { get { return mResources; } }
		private List<PInvokeDescriptor> mPInvokes = new List<PInvokeDescriptor>();
		public List<PInvokeDescriptor> PInvokes { get { return mPInvokes; } }
		public CorAssembly(string assemblyPath)
		{
			Guid IID_IMetaDataImport = new Guid("7DAC8207-D3AE-4c75-9B67-92801A497D44");
			Guid IID_IMetaDataAssemblyImport = new Guid("EE62470B-E94B-424e-9B7C-2F00C9249F93");
			object unkMetaDataImport = null;
			object unkMetaDataAssemblyImport = null;
			// Both scopes come from the same path; the interface id passed in decides which import
			// interface the returned object is cast to below.
			dispenser.OpenScope(assemblyPath, 0, ref IID_IMetaDataImport, out unkMetaDataImport);
			dispenser.OpenScope(assemblyPath, 0, ref IID_IMetaDataAssemblyImport, out unkMetaDataAssemblyImport);
			IMetaDataImport importIntf = (IMetaDataImport)unkMetaDataImport;
			IMetaDataAssemblyImport asmImportIntf = (IMetaDataAssemblyImport)unkMetaDataAssemblyImport;
			// Each Fill call opens and closes its own enumeration, so the calls share no handle
			// state; FillImportedTypes is the only one that needs both interfaces.
			try
			{
				FillExportedTypes(asmImportIntf);
				FillFiles(asmImportIntf);
				FillImportedTypes(importIntf, asmImportIntf);
				FillModules(importIntf);
				FillResources(asmImportIntf);
				FillUserString(importIntf);
				FillPInvokes(importIntf);
				FillReferences(asmImportIntf);
			}
			finally
			{
				// Each scope keeps the file mapped until it is released. Off Windows the scopes
				// are the managed stand-in, which holds no file and is no COM object.
				if (Marshal.IsComObject(unkMetaDataImport))
				{
					Marshal.ReleaseComObject(unkMetaDataImport);
					Marshal.ReleaseComObject(unkMetaDataAssemblyImport);
				}
			}
			// Dropping the interfaces and the dispenser leaves the instance holding only the
			// filled lists; if a Fill call throws, these lines are not reached, but the scopes
			// were already released in the finally block.
			asmImportIntf = null;
			importIntf = null;
			dispenser = null;
		}

		/// <summary>
		/// Copies every entry of the user-string enumeration into Strings, skipping entries whose
		/// reported length is zero.
		/// </summary>
		private void FillUserString(IMetaDataImport importIntf)
		{
			uint hString = 0;
			uint cValues = 0;
			// A one-slot array paired with a requested count of 1 means each enumeration call
			// yields at most one token; cValues is 1 while tokens remain and 0 once they run out,
			// which ends the loop.
			uint[] rgValues = new uint[1];
			importIntf.EnumUserStrings(ref hString, rgValues, 1, out cValues);
			while (cValues > 0)
			{
				char[] stringBuffer = new char[1024];
				uint chars;
				importIntf.GetUserString(rgValues[0], stringBuffer, 1024, out chars);
				if (chars > 0)
				{
					// The reported length has no terminating null to drop. For example, "abc"
					// reports 3.
					mStrings.Add(new string(stringBuffer, 0, Math.Min((int)chars, 1024)));
				}
				importIntf.EnumUserStrings(ref hString, rgValues, 1, out cValues);
			}
			// Releases the enumeration handle that the first EnumUserStrings call filled in.
			importIntf.CloseEnum(hString);
		}

		/// <summary>
		/// Adds the simple name of each referenced assembly; the version, key, hash and flag
		/// outputs are fetched and ignored.
		/// </summary>
		private void FillReferences(IMetaDataAssemblyImport asmImportIntf)
		{
			uint hEnum = 0;
			uint cReferences = 0;
			uint[] rAssemblyRefs = new uint[1];
			asmImportIntf.EnumAssemblyRefs(ref hEnum, rAssemblyRefs, 1, out cReferences);
			while (cReferences > 0)
			{
				char[] referenceNamestring = new char[1024];
				uint copiedChars;
				IntPtr buf1 = IntPtr.Zero;
				IntPtr buf2 = IntPtr.Zero;
				uint publicKeyOrTokenLength = 0;
				uint hashValueLength = 0;
				uint flags = 0;
				ASSEMBLYMETADATA metaData = new ASSEMBLYMETADATA();
				asmImportIntf.GetAssemblyRefProps(rAssemblyRefs[0], ref buf1, out publicKeyOrTokenLength, referenceNamestring, 1024, out copiedChars, ref metaData, ref buf2, out hashValueLength, out flags);
				// Unlike user strings, this copied length counts the terminating null, so one
				// character is dropped: a name "Lib" reports 4 and yields 3 characters.
				mAssemblyRefs.Add(new string(referenceNamestring, 0, (int)(copiedChars - 1)));
				asmImportIntf.EnumAssemblyRefs(ref hEnum, rAssemblyRefs, 1, out cReferences);
			}
			asmImportIntf.CloseEnum(hEnum);
		}
                

		/// <summary>
		/// Pairs each type reference's name with text describing the scope it resolves through and
		/// that scope's version.
		/// </summary>
		private void FillImportedTypes(IMetaDataImport importIntf, IMetaDataAssemblyImport asmImportIntf)
		{
			uint hEnum = 0;
			uint cTkTypeRef = 0;
			uint[] rTypeRefs = new uint[1];
			importIntf.EnumTypeRefs(ref hEnum, rTypeRefs, 1, out cTkTypeRef);
			while (cTkTypeRef > 0)
			{
				char[] typeNamestring = new char[1024];
				uint copiedChars, outTokenResolutionScope;
				importIntf.GetTypeRefProps(rTypeRefs[0], out outTokenResolutionScope, typeNamestring, 1024, out copiedChars);
				char[] assemblyNameString = new char[1024];
				uint copiedName;
				IntPtr buf1 = IntPtr.Zero;
				IntPtr buf2 = IntPtr.Zero;
				uint publicKeyOrTokenLength = 0;
				uint hashValueLength = 0;
				uint flags = 0;
				ASSEMBLYMETADATA metaData = new ASSEMBLYMETADATA();
				// The resolution scope token is first read as an assembly reference, and this call
				// also fills metaData with the version used in the result.
				asmImportIntf.GetAssemblyRefProps(outTokenResolutionScope, ref buf1, out publicKeyOrTokenLength, assemblyNameString, 1024, out copiedName, ref metaData, ref buf2, out hashValueLength, out flags);
				// If no name was copied, the same token goes to the module-reference lookup; if
				// that also copies nothing, the scope part of the text is left empty.
				if (copiedName == 0)
				{
					importIntf.GetModuleRefProps(outTokenResolutionScope, assemblyNameString, 1024, out copiedName);
				}
				mImportedTypes.Add(
					new TypeImport(new string(typeNamestring, 0, (int)(copiedChars - 1)), 
						string.Format("{0}Version={1}.{2}.{3}.{4}", 
							copiedName == 0 ? "" : new string(assemblyNameString, 0, (int)(copiedName - 1)) + ", ",
							metaData.usMajorVersion,
							metaData.usMinorVersion,
							metaData.usBuildNumber,
							metaData.usRevisionNumber)));
				importIntf.EnumTypeRefs(ref hEnum, rTypeRefs, 1, out cTkTypeRef);
			}
			importIntf.CloseEnum(hEnum);
		}

		/// <summary>
		/// Result pair from FillImportedTypes; AssemblyName holds the formatted scope and version
		/// text, not a bare assembly name.
		/// </summary>
		public struct TypeImport
		{
			public string TypeName;
			public string AssemblyName;
			public TypeImport(string typeName, string assemblyName)
			{
				AssemblyName = assemblyName;
				TypeName = typeName;
			}
		}

		/// <summary>
		/// Adds the name of each exported type; the implementation token, type definition token and
		/// flags are discarded.
		/// </summary>
		private void FillExportedTypes(IMetaDataAssemblyImport asmImportIntf)
		{
			uint hEnum = 0;
			uint cTokenExportedTypes = 0;
			uint[] rExportedTypesTokens = new uint[1];
			asmImportIntf.EnumExportedTypes(ref hEnum, rExportedTypesTokens, 1, out cTokenExportedTypes);
			while (cTokenExportedTypes > 0)
			{
				char[] typeNamestring = new char[1024];
				uint copiedChars, outFlags, outTokenTypeDef, outTokenImplementation;
				asmImportIntf.GetExportedTypeProps(rExportedTypesTokens[0], typeNamestring, 1024, out copiedChars, out outTokenImplementation, out outTokenTypeDef, out outFlags);
				mExportedTypes.Add(new string(typeNamestring, 0, (int)(copiedChars - 1)));
				asmImportIntf.EnumExportedTypes(ref hEnum, rExportedTypesTokens, 1, out cTokenExportedTypes);
			}
			asmImportIntf.CloseEnum(hEnum);
		}
                

		/// <summary>
		/// Adds each file name listed by the assembly; the hash pointer, hash length and flags go
		/// unused.
		/// </summary>
		private void FillFiles(IMetaDataAssemblyImport asmImportIntf)
		{
			uint hEnum = 0;
			uint cTokenFiles = 0;
			uint[] rTokenFiles = new uint[1];
			asmImportIntf.EnumFiles(ref hEnum, rTokenFiles, 1, out cTokenFiles);
			while (cTokenFiles > 0)
			{
				char[] fileNamestring = new char[1024];
				uint copiedChars, outFlags, outHashLen;
				IntPtr outHashData;
				asmImportIntf.GetFileProps(rTokenFiles[0], fileNamestring, 1024, out copiedChars, out outHashData, out outHashLen, out outFlags);
				mFiles.Add(new string(fileNamestring, 0, (int)(copiedChars - 1)));
				asmImportIntf.EnumFiles(ref hEnum, rTokenFiles, 1, out cTokenFiles);
			}
			asmImportIntf.CloseEnum(hEnum);
		}

		/// <summary>
		/// Adds each manifest resource name; its implementation token, offset and flags are
		/// discarded.
		/// </summary>
		private void FillResources(IMetaDataAssemblyImport asmImportIntf)
		{
			uint hEnum = 0;
			uint cTokenResources = 0;
			uint[] rgResourceToken = new uint[1];
			asmImportIntf.EnumManifestResources(ref hEnum, rgResourceToken, 1, out cTokenResources);
			while (cTokenResources > 0)
			{
				char[] resourceNamestring = new char[1024];
				uint copiedChars, offset, outImplementation, outFlags;
				asmImportIntf.GetManifestResourceProps(rgResourceToken [0], resourceNamestring, 1024, out copiedChars, out outImplementation, out offset, out outFlags);
				mResources.Add(new string(resourceNamestring, 0, (int)(copiedChars - 1)));
				asmImportIntf.EnumManifestResources(ref hEnum, rgResourceToken, 1, out cTokenResources);
			}
			asmImportIntf.CloseEnum(hEnum);
		}

		/// <summary>
		/// Adds each module reference name, using the same one-token loop as the other Fill
		/// methods.
		/// </summary>
		private void FillModules(IMetaDataImport importIntf)
		{
			uint hEnum = 0;
			uint cTokenModules = 0;
			uint[] rgTokenModules = new uint[1];
			importIntf.EnumModuleRefs(ref hEnum, rgTokenModules, 1, out cTokenModules);
			while (cTokenModules > 0)
			{
				char[] stringBuffer = new char[1024];
				uint chars;
				importIntf.GetModuleRefProps(rgTokenModules[0], stringBuffer, 1024, out chars);
				// Zero lengths are skipped because the subtraction below, which drops the counted
				// null, needs at least one counted character.
				if (chars > 0)
				{
					mModules.Add(new string(stringBuffer, 0, (int)(chars - 1)));
				}
				importIntf.EnumModuleRefs(ref hEnum, rgTokenModules, 1, out cTokenModules);
			}
			importIntf.CloseEnum(hEnum);
		}

		/// <summary>
		/// Scans every type definition and each of its methods, and records a descriptor for each
		/// method marked as a platform invoke.
		/// </summary>
		private void FillPInvokes(IMetaDataImport importIntf)
		{
			uint hEnum = 0;
			uint cTokenTypeDefs = 0;
			uint[] rgTokenTypeDefs = new uint[1];
			importIntf.EnumTypeDefs(ref hEnum, rgTokenTypeDefs, 1, out cTokenTypeDefs);
			while (cTokenTypeDefs > 0)
			{
				char[] classNamestring = new char[1024];
				uint chars, outflags, outtoken;
				importIntf.GetTypeDefProps(rgTokenTypeDefs[0], classNamestring, 1024, out chars, out outflags, out outtoken);
				// The method enumeration handle restarts at zero for each type and is closed
				// before the loop moves on to the next type.
				uint hMethodEnum = 0;
				uint cTokenMethods = 0;
				uint[] rgMethodTokens = new uint[1];
				importIntf.EnumMethods(ref hMethodEnum, rgTokenTypeDefs[0], rgMethodTokens, 1, out cTokenMethods);
				while (cTokenMethods > 0)
				{
					char[] methodNamestring = new char[1024];
					uint methodChars;
					uint outSigBlobSize, outCodeRVA, outImplFlags;
					IntPtr outpsigblob;
					// GetMethodProps overwrites the outflags and outtoken values left by the type
					// lookup, so the bit test below reads the method's own flags.
					importIntf.GetMethodProps(rgMethodTokens[0], out outtoken, methodNamestring, 1024, out methodChars, out outflags, out outpsigblob, out outSigBlobSize, out outCodeRVA, out outImplFlags);
					// 0x2000 is the ECMA-335 method attribute for a P/Invoke implementation; only
					// methods with it set are asked for a mapping.
					if ((outflags & 0x2000) == 0x2000)
					{
						char[] importNamestring = new char[1024];
						uint importChars, outImportDLLToken;
						CorPinvokeMap pinvokemaps;
						importIntf.GetPinvokeMap(rgMethodTokens[0], out pinvokemaps, importNamestring, 1024, out importChars, out outImportDLLToken);
						char[] importDLLName = new char[1024];
						uint importDLLNameLen;
						// GetPinvokeMap returns a module reference token for the target library,
						// and this call turns that token into the library's name.
						importIntf.GetModuleRefProps(outImportDLLToken, importDLLName, 1024, out importDLLNameLen);

						// Each name drops its counted null; the type name comes from the outer
						// loop's buffer and is shared by all methods of that type.
						mPInvokes.Add(new PInvokeDescriptor(
							new string(importNamestring, 0, (int)(importChars - 1)),
							new string(importDLLName, 0, (int)(importDLLNameLen - 1)),
							new string(classNamestring, 0, (int)(chars - 1)),
							new string(methodNamestring, 0, (int)(methodChars - 1)),
							pinvokemaps));
					}
					importIntf.EnumMethods(ref hMethodEnum, rgTokenTypeDefs[0], rgMethodTokens, 1, out cTokenMethods);
				}
				importIntf.CloseEnum(hMethodEnum);
				importIntf.EnumTypeDefs(ref hEnum, rgTokenTypeDefs, 1, out cTokenTypeDefs);
			}
			importIntf.CloseEnum(hEnum);
		}

		/// <summary>
		/// Describes one platform-invoke method: its entry name, library, declaring type, method
		/// name and mapping flags.
		/// </summary>
		public struct PInvokeDescriptor
		{
			public string ImportName;
			public string ImportDLL;
			public string TypeName;
			public string MethodName;
			public CorPinvokeMap Flags;
			public PInvokeDescriptor(string importName, string importDLL, string typeName, string methodName, CorPinvokeMap flags)
			{
				ImportDLL = importDLL;
				ImportName = importName;
				MethodName = methodName;
				TypeName = typeName;
				Flags = flags;
			}
		}
	}	
}
