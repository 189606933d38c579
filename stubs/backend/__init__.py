# Stand-in for ZalreBex Companion's device backend, written from the C# callers in src/.
# The package only holds backend.server, which the companion runs as `python -u -m backend.server`.
