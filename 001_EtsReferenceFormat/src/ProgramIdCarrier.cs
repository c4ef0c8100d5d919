/*
 * Enumerates three ways a program identifier can be carried, numbered 0 to 2.
 */
namespace EtsReference.Format;

public enum ProgramIdCarrier
{
    WriteProp = 0,

    WritePropAndTaskSegment = 1,

    ImageMemory = 2,
}
