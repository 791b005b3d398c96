// The stand-in's chart page: window.TradingViewApi over the one chart in chartFile (JSON text set by
// Program.cs), with the drawings kept in memory.
var window = globalThis;
(() => {
  const data = JSON.parse(chartFile);
  let shapes = [], selected = [], next = 1;
  const find = id => shapes.find(s => s.id === id) || (() => { throw new Error(`There is no shape with id ${id}.`); })();
  const chart = {
    symbol: () => data.symbol,
    resolution: () => data.resolution,
    exportData: options => Promise.resolve({ data: data.bars.map(bar => bar.slice()) }),
    createShape: (point, options) => {
      const id = `shape${next++}`;
      shapes.push({ id, name: options.shape, point, text: options.text, properties: Object.assign({}, options.overrides) });
      return Promise.resolve(id);
    },
    getAllShapes: () => shapes.map(s => ({ id: s.id, name: s.name })),
    removeEntity: id => { find(id); shapes = shapes.filter(s => s.id !== id); selected = selected.filter(s => s !== id); },
    removeAllShapes: () => { shapes = []; selected = []; },
    getShapeById: id => {
      const shape = find(id);
      return { setProperties: properties => { Object.assign(shape.properties, properties); }, getProperties: () => shape.properties };
    },
    selection: () => ({
      allSources: () => selected.slice(),
      set: ids => { selected = ids.filter(id => find(id)); },
      clear: () => { selected = []; },
    }),
  };
  window.TradingViewApi = { activeChart: () => chart, activeChartIndex: () => 0 };
})();
