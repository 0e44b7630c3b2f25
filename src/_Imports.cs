/*
 * Empty class with a no-op Execute method; it holds no state.
 */
using Microsoft.AspNetCore.Components;

namespace BrinoRex.App;

public class _Imports
{
	protected void Execute()
	{}
}
