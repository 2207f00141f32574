// Stand-in for the Larpcord client bundle, which is built elsewhere: it only starts Discord's own
// app from resources/_app.asar, where the installer moved it.
const path = require("path");
const { app } = require("electron");

const original = path.join(process.resourcesPath, "_app.asar");
app.setAppPath(original);
require(path.join(original, require(path.join(original, "package.json")).main));
