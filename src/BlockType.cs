namespace Compilation.Engine
{
	/// <summary>
	/// Defines the block type/category.
	/// </summary>
	public enum BlockType
	{
		/// <summary>
		/// Indicates an input block.
		/// </summary>
		Input = 0,

		/// <summary>
		/// Indicates an output block.
		/// </summary>
		Output,

		/// <summary>
		/// Indicates an operation block.
		/// </summary>
		Oper
	}
}
