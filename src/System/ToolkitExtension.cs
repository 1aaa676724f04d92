using System.Collections.Generic;

namespace System;

public static class ToolkitExtension
{
	public static string GetEnvInCaseInsensitive(this string name)
	{
		var cname = name.ToLower();
		// Process is checked before user and machine, so a value the process sets overrides the others.
		foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
		{
			var ienum = Environment.GetEnvironmentVariables(target);
			var dict = new Dictionary<string, string>();
			foreach (var key in ienum.Keys)
			{
				// Keys differing only by case collapse; the last one enumerated is kept.
				dict[key.ToString().ToLower()] = key.ToString();
			}

			if (dict.TryGetValue(cname, out var ckey))
			{
				return ienum[ckey] as string;
			}
		}

		return null;
	}
}
