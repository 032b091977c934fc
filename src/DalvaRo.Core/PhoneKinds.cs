namespace DalvaRo.Core;

/// <summary>Phone or tablet, as the device reports it.</summary>
public enum SamsungFormFactor { Unknown, Phone, Tablet }

/// <summary>How the device is reached: USB debugging (adb) or USB file transfer (MTP).</summary>
public enum PhoneTransport { Adb, FileTransfer }

/// <summary>Operating system family of the connected device.</summary>
public enum PhonePlatform { Android, Apple, Portable }
