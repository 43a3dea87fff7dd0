"""Stand-in for the valvafen_worker package (the separation and alignment models can't be had
here): standard library only, speaking PythonRunner's JSON-lines protocol and computing every
answer from the files it is given."""


class WorkerError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code
