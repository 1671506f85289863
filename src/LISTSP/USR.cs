using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;

namespace LISTSP {
  static class USR {
    public enum SID_NAME_USE {
      SidTypeUser = 1,
      SidTypeGroup,
      SidTypeDomain,
      SidTypeAlias,
      SidTypeWellKnownGroup,
      SidTypeDeletedAccount,
      SidTypeInvalid,
      SidTypeUnknown,
      SidTypeComputer,
      SidTypeLabel
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSFreeMemory(IntPtr Memory);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LookupAccountSid(
      string SystemName,
      [MarshalAs(UnmanagedType.U4)] int SID,
      StringBuilder Name,
      out int NameSize,
      StringBuilder ReferencedDomainName,
      out int ReferencedDomainNameSize,
      out SID_NAME_USE Use );

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSEnumerateProcesses(
      [MarshalAs(UnmanagedType.I4)] int ServerHandle,
      [MarshalAs(UnmanagedType.I4)] int Reserved,
      [MarshalAs(UnmanagedType.I4)] int Version,
      out IntPtr ProcessInfo,
      out int Count);

    public static string GetAccountName( int SID, bool IncludeDomain ) {
      var Name = new StringBuilder( 255 );
      var ReferencedDomainName = new StringBuilder( 255 );
      int NameSize = 255, ReferencedDomainNameSize = 255;
      SID_NAME_USE Use = SID_NAME_USE.SidTypeUser;
      try {
        if ( ! LookupAccountSid( null, SID, Name, out NameSize, ReferencedDomainName,
            out ReferencedDomainNameSize, out Use ) ) {
          // The first lookup fails when 255 characters are too few. The out sizes then hold the
          // lengths needed, so both buffers are grown and the lookup is retried.
          Name.EnsureCapacity( NameSize );
          ReferencedDomainName.EnsureCapacity( ReferencedDomainNameSize );
          // An empty string comes back only if the retry fails and both buffers are still empty.
          // Otherwise whatever text the buffers hold is used.
          if ( ! LookupAccountSid( null, SID, Name, out NameSize, ReferencedDomainName,
            out ReferencedDomainNameSize, out Use ) && Name.ToString() == "" && ReferencedDomainName.ToString() == "" ) {
            return "";
          }
        }
      } catch {
        // If the lookup throws, the SID's string form is returned instead of an account name.
        return GetAccountStringSID( SID );
      }
      if ( IncludeDomain ) {
        return ( ReferencedDomainName.ToString() != "" ? ReferencedDomainName.ToString() + @"\" : "" ) + Name;
      } else {
        return Name.ToString();
      }
    }

    public static string GetAccountStringSID( int SID ) {
      var Handle = new IntPtr( SID );
      // SID is read as the address of a native binary SID.
      var Sid = new SecurityIdentifier( Handle );
      return Sid.ToString();
    }

    public struct WtsEnumProcessesFastData {
      public int[] PIDs;
      public int[] SIDs;
      /// <summary>
      /// SIDs are addresses inside the buffer that WTSEnumerateProcesses returned. They can be used
      /// only until that buffer is released.
      /// </summary>
      public WtsMemoryAlloc Memory;
    }

    public static unsafe WtsEnumProcessesFastData TSEnumProcessesFast()
    {
      //Use termserv to enumerate processes
      WTSEnumerateProcesses( 0, 0, 1, out var pMemory, out var pCount );

      //we need to know the size of each item in order to copyout the results
      //according to http://stackoverflow.com/questions/18092870/queryserviceconfig-size-fields
      //the size of the buffer to allocate is sizeof(struct) * total size.
      //so the length is: pCount*Process_Info_Length

      //The number of int fields of each process in native memory
      int Process_Info_Length=4;
      var pids=new int[pCount];
      var sids=new int[pCount];

      //From native memory to managed memory
      var memory_alloc=WtsMemoryAlloc.FromPointer( pMemory );

      //get data at address
      int* processInfo = (int*)memory_alloc.Memory.ToPointer();

      //Loop the array
      for ( int i = 0; i < pCount; ++i )
      {
        //First = sessionId, Second = pID, Third=pName, Fourth=SID
        // Record i spans ints i*4 to i*4+3. For i = 2, the PID is at index 9 and the SID pointer
        // at index 11.
        pids[i]=processInfo[i*Process_Info_Length +1];
        //SID pointer, convert from int to PSID when called
        sids[i]=processInfo[i*Process_Info_Length +3 ];
      }

      return new WtsEnumProcessesFastData{PIDs=pids, SIDs=sids, Memory=memory_alloc};

    }
  }
}
