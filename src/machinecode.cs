/*
 * Derives a per-device code from WMI data and checks stored login evidence against it.
 * GetMachineCode hashes the processor id, a disk model and the MAC address of an IP-enabled
 * adapter into a lowercase SHA-1. CheckEvidence recomputes SHA-1 over that code plus the
 * lowercased account and token and compares it with the stored value, so a change in any of the
 * three readings invalidates saved evidence.
 */
using System;
using System.Management;


namespace DotASellAuth
{
    class MachineCode
    {
        /// <summary>
        /// Exceptions, such as a null field from a damaged file or a failed WMI query, yield false.
        /// The comparison ignores case, so the uppercase hex written by SaveLocalAuthFile still
        /// matches.
        /// </summary>
        public bool CheckEvidence(string account, string token, string cryptograph)
        {
            try
            {
                account = account.ToLower();
                token = token.ToLower();
                cryptograph = cryptograph.ToLower();
                if (Tiks.Sha1Ss2s(GetMachineCode() + account + token).Equals(cryptograph, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                return false;

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 获取唯一性设备码
        /// </summary>
        /// <returns></returns>
        public string GetMachineCode()
        {
            return Tiks.Sha1Ss2s(GetCpuInfo() + GetHDid() + GetMacAddress()).ToLower();
        }
        /// <summary>
        /// 获取cpu序列号
        /// </summary>
        /// <returns></returns>
        private string GetCpuInfo()
        {
            // This single space is what enters the hash if no processor is listed. With several
            // processors, the last one's id is kept.
            string cpuInfo = " ";
            using (ManagementClass cimobject = new ManagementClass("Win32_Processor"))
            {
                foreach (ManagementObject mo in cimobject.GetInstances())
                {
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                    mo.Dispose();
                }
            }
            return cpuInfo;
        }
        /// <summary>
        /// 获取硬盘ID
        /// </summary>
        /// <returns></returns>
        private string GetHDid()
        {
            // This uses the disk's model text. With several drives the last enumerated model wins,
            // so attaching a disk can change the machine code.
            string HDid = " ";
            using (ManagementClass cimobject1 = new ManagementClass("Win32_DiskDrive"))
            {
                foreach (ManagementObject mo1 in cimobject1.GetInstances())
                {
                    HDid = (string)mo1.Properties["Model"].Value;
                    mo1.Dispose();
                }
            }
            return HDid.ToString();
        }
        /// <summary>
        /// 获取网卡硬件地址
        /// </summary>
        /// <returns></returns>
        private string GetMacAddress()
        {
            string MacAddress = " ";
            using (ManagementClass cimobject2 = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                foreach (ManagementObject mo2 in cimobject2.GetInstances())
                {
                    // Only IP-enabled adapters count, and the address of the last such adapter is
                    // kept.
                    if ((bool)mo2["IPEnabled"])
                    {
                        MacAddress = mo2["MacAddress"].ToString();
                    }
                    mo2.Dispose();
                }
            }
            return MacAddress;
        }

    }
}
