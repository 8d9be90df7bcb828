/*
 * States of an update: still running, succeeded or failed.
 */
namespace pelmeDex {
	public enum UpdateStatus {
		InProgress, Success, Failure
	}
}
