/*
 * A section with no data that carries only its type and checksum flags; StorageFile returns it for
 * a section that fails those checks.
 */
using System;
using LANTAVEX.IO.Files.Proj;

namespace LANTAVEX.Common.IO.StorageOld
{
	public class DummySection : Section
	{
		public DummySection(bool isTypeValid=true, bool isCrcValid=true)
		{
            IsTypeValid = isTypeValid;
            IsCrcValid = isCrcValid;
		}
        public override void WriteToProjFile(ProjFile file)
		{
			throw new NotSupportedException();
		}
	}
}
