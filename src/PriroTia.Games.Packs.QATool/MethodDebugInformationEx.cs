/*
 * Finds the source sequence point for an IL instruction in Mono.Cecil debug information.
 */
using Mono.Cecil.Cil;

namespace PriroTia.Games.Packs.QATool
{
	internal static class MethodDebugInformationEx
	{
		public static SequencePoint GetSequencePoint(this MethodDebugInformation methodDebugInformation, Instruction instruction)
		{
			if (!methodDebugInformation.HasSequencePoints) return null;

			SequencePoint previous = null;
			// Returns an exact offset match or the last earlier point; with points 0, 5 and 12,
			// offset 8 returns 5.
			foreach (SequencePoint point in methodDebugInformation.SequencePoints)
			{
				if (point.Offset < instruction.Offset)
				{
					previous = point;
					continue;
				}

				if (point.Offset == instruction.Offset)
				{
					return point;
				}

				if (previous != null)
				{
					return previous;
				}
			}

			return previous;
		}
	}
}
