// Stand-in for the billing service, which is not in this repository and is not rebuilt here.
// Run as `node billing-service.mjs run`: names its data folder and pid, then keeps running until killed.
console.log(`billing service stand-in: data ${process.env.TABKEEP_DATA}, pid ${process.pid}`);
console.error(`billing service stand-in: ${process.argv[2]} on stderr`);
setInterval(() => {}, 1 << 30);
