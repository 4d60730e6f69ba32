// Stand-in for the native host's cross-section generator (not available here): the facade only
// receives a pointer to it when the host cancels a generation, and never reads it.
public struct ImageXSecGenerator
{
}
