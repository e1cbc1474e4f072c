/*
 * Holds one settable value in a class, so every holder of the same Ref sees writes to Value.
 */
namespace Quanotra
{
	public static class Ref
	{
		public static Ref<T>  Create<T>(T value)
		{
			return new Ref<T> (value);
		}
	}

	public sealed class Ref<T>
	{
		public Ref(T value)
		{
			this.Value = value;
		}

		public T Value { get; set; }
	}
}
