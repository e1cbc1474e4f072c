// Stand-in for NDesk.Options, which no package registry serves: its successor Mono.Options
// has the same OptionSet API, so the names the program uses point at it.
global using OptionSet = Mono.Options.OptionSet;
global using OptionException = Mono.Options.OptionException;
global using OptionContext = Mono.Options.OptionContext;
