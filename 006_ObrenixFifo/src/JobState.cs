namespace Obrenix.Fifo;

enum JobState { Queued, Running }
