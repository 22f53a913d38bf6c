namespace Net.Pkcs11Interop.LowLevelAPI81
{
   
}
