/*
 * Holds one product's record: ID, name and description, type, category, display order, version,
 * icon resource ID, target asset IDs and a user request value. It is built from explicit values or
 * a WebProductInfo, or empty and then filled by DeSerialize; Update refreshes it from a
 * WebProductInfo. Serialize and DeSerialize share one field order that must stay in step: int32
 * ID, name and description strings, int32 type, category, display index and version, version text
 * and icon strings, an int16 target count with that many strings, then an int32 user request. Type
 * values outside ProductInfoType become NotDefined.
 */
using UnityEngine;
using System.Collections.Generic;
using WebCommu;

namespace ResourceManager
{
    public class ProductInfo
    {
        /// <summary>
        /// Private and exposed read-only through ID; Update never changes it.
        /// </summary>
        int m_ID;
        public string m_Name;
        public string m_Desc;

        public ProductInfoType m_Type;
        public int m_CategoryID;
        public int m_DisplayIndex;

        public int m_Ver;
        public string m_VerDesc;

        public string m_IconResID;

        /// <summary>
        /// Always a list owned by this object; inputs are copied element by element, so later edits
        /// to the caller's list do not reach it.
        /// </summary>
        public List<string> m_TargetAssets;

        /// <summary>
        /// Forced to 1 for DemoProduct when read from a stream; Update leaves it unchanged.
        /// </summary>
        public int m_UserRequest;

        /// <summary>
        /// A null targetassets gives an empty target list.
        /// </summary>
        internal ProductInfo(int id, string name, string desc, ProductInfoType type, int categoryID, int dispIndex, int ver, string verdesc, string iconres, List<string> targetassets, int userRequest)
        {
            m_ID = id;
            m_Name = name;
            m_Desc = desc;

            m_Type = type;
            m_CategoryID = categoryID;
            m_DisplayIndex = dispIndex;

            m_Ver = ver;
            m_VerDesc = verdesc;

            m_IconResID = iconres;

            m_TargetAssets = new List<string>();
            m_TargetAssets.Clear();
            if (targetassets != null)
            {
                for (int i = 0; i < targetassets.Count; i++)
                {
                    m_TargetAssets.Add(targetassets[i]);
                }
            }
            m_UserRequest = userRequest;
        }

        internal ProductInfo(WebProductInfo winfo, int userRequest)
        {
            m_ID = winfo.m_ID;
            m_Name = winfo.m_Name;
            m_Desc = winfo.m_Desc;

            // Enum.IsDefined checks the raw integer, so a server type outside the enum becomes
            // NotDefined rather than an unnamed enum value.
            if (System.Enum.IsDefined(typeof(ProductInfoType), winfo.m_Type))
            {
                m_Type = (ProductInfoType)winfo.m_Type;
            }
            else
            {
                m_Type = ProductInfoType.NotDefined;
            }
            m_CategoryID = winfo.m_CategoryID;
            m_DisplayIndex = winfo.m_DisplayIndex;
            

            m_Ver = winfo.m_Ver;
            m_VerDesc = winfo.m_VerDesc;

            m_IconResID = winfo.m_IconResID;

            m_TargetAssets = new List<string>();
            m_TargetAssets.Clear();
            if (winfo.m_TargetAssets != null)
            {
                for (int i = 0; i < winfo.m_TargetAssets.Count; i++)
                {
                    m_TargetAssets.Add(winfo.m_TargetAssets[i]);
                }
            }
            m_UserRequest = userRequest;
        }

        /// <summary>
        /// Used before DeSerialize, which relies on m_TargetAssets already existing.
        /// </summary>
        internal ProductInfo()
        {
            m_TargetAssets = new List<string>();
        }

        /// <summary>
        /// Returns 1 on success and -1 at the first short read or failed string; fields read before
        /// a failure keep their new values and the target list may be partly filled. Both branches
        /// read the same sequence, but a caller buffer shorter than 1024 bytes is replaced by a
        /// fresh 1024-byte one; for example, a 512-byte buffer is not used at all.
        /// </summary>
        internal int DeSerialize(IInStream InputStream, byte[] tempbuffer)
        {
            m_TargetAssets.Clear();
            // This function needs to be modified when format of ProductInfo changes
            int clength = 4;

            if (tempbuffer.Length < 1024)
            {
                byte[] tbuffer = new byte[1024];

                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                m_ID = System.BitConverter.ToInt32(tbuffer, 0);

                // DeSerializeString signals failure with a negative length, which is checked after
                // each string.
                m_Name = ResourceHelperClass.DeSerializeString(InputStream, tbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                int ttype = System.BitConverter.ToInt32(tbuffer, 0);
                if (System.Enum.IsDefined(typeof(ProductInfoType), ttype))
                {
                    m_Type = (ProductInfoType)ttype;
                }
                else
                {
                    m_Type = ProductInfoType.NotDefined;
                }
                
                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                m_CategoryID = System.BitConverter.ToInt32(tbuffer, 0);

                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                m_DisplayIndex = System.BitConverter.ToInt32(tbuffer, 0);

                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                m_Ver = System.BitConverter.ToInt32(tbuffer, 0);

                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, tbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                m_IconResID = ResourceHelperClass.DeSerializeString(InputStream, tbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                if (InputStream.Read(tbuffer, 2) != 2)
                {
                    return -1;
                }
                // Read as a signed 16-bit count; a negative value gives zero iterations and an
                // empty list.
                short tTargetcount = System.BitConverter.ToInt16(tbuffer, 0);
                for (short i = 0; i < tTargetcount; i++)
                {
                    string targetid = ResourceHelperClass.DeSerializeString(InputStream, tbuffer, out clength);
                    if (clength < 0)
                    {
                        return -1;
                    }
                    m_TargetAssets.Add(targetid);
                }

                if (InputStream.Read(tbuffer, 4) != 4)
                {
                    return -1;
                }
                m_UserRequest = System.BitConverter.ToInt32(tbuffer, 0);
                // Applied after the stored value is read, so demo products always report 1
                // whatever the file holds.
                if (m_Type == ProductInfoType.DemoProduct)
                {
                    m_UserRequest = 1;
                }
            }
            else
            {
                // Mirrors the branch above using the caller's buffer; any change to the format
                // must be made in both branches.
                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                m_ID = System.BitConverter.ToInt32(tempbuffer, 0);

                m_Name = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                m_Desc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                int ttype = System.BitConverter.ToInt32(tempbuffer, 0);
                if (System.Enum.IsDefined(typeof(ProductInfoType), ttype))
                {
                    m_Type = (ProductInfoType)ttype;
                }
                else
                {
                    m_Type = ProductInfoType.NotDefined;
                }

                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                m_CategoryID = System.BitConverter.ToInt32(tempbuffer, 0);

                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                m_DisplayIndex = System.BitConverter.ToInt32(tempbuffer, 0);

                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                m_Ver = System.BitConverter.ToInt32(tempbuffer, 0);

                m_VerDesc = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                m_IconResID = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out clength);
                if (clength < 0)
                {
                    return -1;
                }

                if (InputStream.Read(tempbuffer, 2) != 2)
                {
                    return -1;
                }
                short tTargetcount = System.BitConverter.ToInt16(tempbuffer, 0);
                for (short i = 0; i < tTargetcount; i++)
                {
                    string targetid = ResourceHelperClass.DeSerializeString(InputStream, tempbuffer, out clength);
                    if (clength < 0)
                    {
                        return -1;
                    }
                    m_TargetAssets.Add(targetid);
                }

                if (InputStream.Read(tempbuffer, 4) != 4)
                {
                    return -1;
                }
                m_UserRequest = System.BitConverter.ToInt32(tempbuffer, 0);
                if (m_Type == ProductInfoType.DemoProduct)
                {
                    m_UserRequest = 1;
                }
            }

            return 1;
        }

        /// <summary>
        /// Writes fields in exactly the order DeSerialize reads them and always returns 1. Strings
        /// go through SerializeString with a third argument of 256, or 1024 for the description.
        /// </summary>
        internal int Serialize(IOutStream OutputStream)
        {
            // This function needs to be modified when format of ProductInfo changes

            OutputStream.Write(System.BitConverter.GetBytes(m_ID), 4);

            ResourceHelperClass.SerializeString(m_Name, OutputStream, 256);

            ResourceHelperClass.SerializeString(m_Desc, OutputStream, 1024);


            int ttype = (int)m_Type;
            OutputStream.Write(System.BitConverter.GetBytes(ttype), 4);

            OutputStream.Write(System.BitConverter.GetBytes(m_CategoryID), 4);

            OutputStream.Write(System.BitConverter.GetBytes(m_DisplayIndex), 4);

            OutputStream.Write(System.BitConverter.GetBytes(m_Ver), 4);

            ResourceHelperClass.SerializeString(m_VerDesc, OutputStream, 256);

            ResourceHelperClass.SerializeString(m_IconResID, OutputStream, 256);

            // Convert.ToInt16 throws OverflowException for more than 32767 targets, matching the
            // signed 2-byte count DeSerialize expects.
            short tTargetcount = System.Convert.ToInt16(m_TargetAssets.Count);
            OutputStream.Write(System.BitConverter.GetBytes(tTargetcount), 2);
            for (int i = 0; i < m_TargetAssets.Count; i++)
            {
                ResourceHelperClass.SerializeString(m_TargetAssets[i], OutputStream, 256);
            }

            OutputStream.Write(System.BitConverter.GetBytes(m_UserRequest), 4);

            return 1;
        }

        public int ID
        {
            get { return m_ID; }
        }
        
        /// <summary>
        /// Replaces every field except the ID and user request; the target list is cleared and
        /// refilled, so a null list from the server leaves it empty.
        /// </summary>
        public void Update(WebProductInfo info)
        {
            m_Name = info.m_Name;
            m_Desc = info.m_Desc;
            m_Ver = info.m_Ver;
            m_VerDesc = info.m_VerDesc;
            m_IconResID = info.m_IconResID;
            if (System.Enum.IsDefined(typeof(ProductInfoType), info.m_Type))
            {
                m_Type = (ProductInfoType)info.m_Type;
            }
            else
            {
                m_Type = ProductInfoType.NotDefined;
            }
            m_CategoryID = info.m_CategoryID;
            m_DisplayIndex = info.m_DisplayIndex;
            m_TargetAssets.Clear();
            if (info.m_TargetAssets != null)
            {
                for (int i = 0; i < info.m_TargetAssets.Count; i++)
                {
                    m_TargetAssets.Add(info.m_TargetAssets[i]);
                }
            }
        }
    }
}
