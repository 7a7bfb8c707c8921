// Stand-in for the workbench server's runner, laid out by stubs/layout: it starts server.mjs in
// this process, so the pid that the launcher records is the server's own.
await import('./server.mjs');
