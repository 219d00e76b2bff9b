// Stand-in plug-in script for the stand-in update server's releases. The server writes the
// digest of release-integrity.json over the placeholder below.
const RELEASE_INTEGRITY='REPLACE_RELEASE_INTEGRITY_DIGEST';
require('./lib/file-bridge.js').start(RELEASE_INTEGRITY);
