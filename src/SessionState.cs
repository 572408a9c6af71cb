/*
 * Lifecycle states of a streaming session: waiting, starting, streaming, failed.
 */
namespace Sidekik;

enum SessionState { Waiting, Starting, Streaming, Failed }
