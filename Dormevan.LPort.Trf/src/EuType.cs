namespace Dormevan.LPort.Trf
{
	public enum EuType
	{
		/// <summary>
		/// No member is 0, so default(EuType) has no name.
		/// </summary>
		Real	= 1, //!< double
		Num		= 2, //!< int64
		Counter	= 3, //!< double
		DateTime= 4, //!< unix time
		Block	= 5,
	};
}
