/*
 * Lists the stages a construct passes through: starting, ready, then closing.
 */
namespace MasterServer {
	public enum ConstructState {
		Starting,
		Ready,
		Closing
	}
}
