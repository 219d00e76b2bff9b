// Stand-in file bridge for the stand-in update server's releases. Like the real one it names the
// installer's lock file, which the installer looks for before it stops the network helper.
const INSTALL_LOCK = '.sj-install.lock';
exports.start = function (integrity) { return { lock: INSTALL_LOCK, integrity: integrity }; };
