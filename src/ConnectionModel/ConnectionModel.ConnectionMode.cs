namespace ConnectionModel
{
	/// <summary>
	/// Where the licence bytes came from: HDD when they were read from the licence file,
	/// ExternalAssembly when the caller handed them in.
	/// </summary>
	internal enum ConnectionMode
	{
		HDD,
		ExternalAssembly
	}
}
