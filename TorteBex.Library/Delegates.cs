namespace TorteBex.Library
{
	// Результат идёт первым, в отличие от Func.
	public delegate T Getter<T>();
	public delegate TResult Getter<TResult, TArg>(TArg arg);
	public delegate TResult Getter<TResult, TArg1, TArg2>(TArg1 arg1, TArg2 arg2);

	public delegate void Executter();
	public delegate void Executter<T>(T arg);

	/// <summary>Общий пустой массив.</summary>
	public static class Array<T>
	{
		public static readonly T[] Empty = System.Array.Empty<T>();
	}
}
