using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorsaVia
{
	/// <summary>
	/// Evaluates a registration scheme in reverse Polish notation over a name. The scheme runs
	/// once for each character, with c its character code, i its index and key the value so far
	/// (0 before the first character). The final key, as text, is the code.
	/// </summary>
	public static class RPNCodeEvaluator
	{
		public static string CalculateCode(string name, string rpn)
		{
			// A name with no characters has no code.
			if (name == null || name.Length == 0)
				throw new ArgumentException("no name");

			long key = 0;
			string[] tokens = rpn.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < name.Length; i++)
			{
				Stack<long> stack = new Stack<long>();
				foreach (string token in tokens)
				{
					switch (token)
					{
						case "+": stack.Push(stack.Pop() + stack.Pop()); break;
						case "*": stack.Push(stack.Pop() * stack.Pop()); break;
						case "c": stack.Push(name[i]); break;
						case "i": stack.Push(i); break;
						case "key": stack.Push(key); break;
						default: stack.Push(Int64.Parse(token, CultureInfo.InvariantCulture)); break;
					}
				}
				key = stack.Pop();
			}
			return key.ToString(CultureInfo.InvariantCulture);
		}
	}
}
