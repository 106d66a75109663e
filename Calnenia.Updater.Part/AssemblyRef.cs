/// <summary>
/// Holds an assembly name, fixed at construction, that type signatures append to display names.
/// </summary>
internal class AssemblyRef
{
	private string name;

	public string Name
	{
		get
		{
			return this.name;
		}
	}

	public AssemblyRef(string name)
	{
		this.name = name;
	}
}
