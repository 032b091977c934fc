/*
 * Checks a file's Authenticode signature with WinVerifyTrust, then requires the signing
 * certificate's simple name to match an expected publisher; it works on Windows only. The private
 * structs mirror the native layouts, so the file info is copied into unmanaged memory and its
 * pointer is placed in the trust data. A finally block makes a second call with a changed
 * StateAction and frees that memory, whether verification passed or threw.
 */
using System.Runtime.InteropServices;namespace DalvaRo.Updates;
public static class WindowsPublisher
{
 public static void Verify(string path,string expectedPublisher)
 {
  if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Windows publisher verification is required.");
  UpdateCatalog.RejectLinks(path);
  // The copy is needed because TrustData carries only a pointer, and DestroyStructure later frees
  // the marshaled path string.
  var info=new FileInfoData{Size=(uint)Marshal.SizeOf<FileInfoData>(),Path=path};var infoPtr=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());Marshal.StructureToPtr(info,infoPtr,false);
  var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),Ui=2,Union=1,File=infoPtr,StateAction=1,Flags=0x00002080};
  var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
  try{
   // Any non-zero result is treated as failure.
   if(WinVerifyTrust(new IntPtr(-1),ref action,ref data)!=0)throw new InvalidDataException("The update's Windows signature could not be verified. The installed app is unchanged.");
   using var certificate=System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
   // Reloads the raw certificate so GetNameInfo can read the signer's simple name, which is
   // compared ignoring case.
   using var signer=System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
   if(!signer.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName,false).Equals(expectedPublisher,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update has an unexpected Windows publisher.");
  }catch(System.Security.Cryptography.CryptographicException ex){throw new InvalidDataException("Missing or invalid Windows publisher signature.",ex);}
  finally{data.StateAction=2;WinVerifyTrust(new IntPtr(-1),ref action,ref data);Marshal.DestroyStructure<FileInfoData>(infoPtr);Marshal.FreeHGlobal(infoPtr);}
 }
 /// <summary>
 /// Field order and types must not change, since marshaling relies on them matching the native
 /// layout.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct FileInfoData{public uint Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public nint Handle;public nint Subject;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct TrustData{public uint Size;public nint Callback;public nint Client;public uint Ui;public uint Revocation;public uint Union;public nint File;public uint StateAction;public nint State;public nint Url;public uint Flags;public uint Context;public nint SignatureSettings;}
 [DllImport("wintrust.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]static extern int WinVerifyTrust(nint window,ref Guid action,ref TrustData data);
}
