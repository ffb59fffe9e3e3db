/*
 * Three-state flagstick setting, where UNKNOWN is the zero default value.
 */
namespace CydaRia.Core.Helpers;

public enum FlagStickState
{
   UNKNOWN,
   IN,
   OUT
}
