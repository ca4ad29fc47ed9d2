namespace EasySaver
{
	#region external

	// Out Data Structure.
	public struct stOutData
	{
		public string m_strData;	// Outbound data pointer
		public uint m_nSize;		// Size of outbound data
	}
	#endregion external

} // namespace EasySaver
