// The bubble chart module BubbleChart imports. render(element, payload, dotnet) draws the payload
// on a canvas inside the element: payload.option is shaped like an ECharts option (axes, a scatter
// series with its dashed mark lines and shaded mark area, and a dashed frontier line series),
// payload.ids are the players' ids in data order, payload.labelTop how many leading bubbles carry
// their name and payload.ageBands the colour legend, or null. A click on a bubble calls
// OnPointClicked(id) and a dragged box calls OnBrushed(ids inside it). dispose(element) removes
// the chart.

const charts = new WeakMap();

export function render(element, payload, dotnet) {
    dispose(element);
    const canvas = document.createElement("canvas");
    canvas.style.display = "block";
    canvas.style.width = "100%";
    canvas.style.height = "100%";
    element.appendChild(canvas);

    const chart = { element, canvas, payload, dotnet, bubbles: [], box: null, start: null };
    chart.onDown = e => { chart.start = point(chart, e); chart.box = null; };
    chart.onMove = e => move(chart, e);
    chart.onUp = e => up(chart, e);
    canvas.addEventListener("mousedown", chart.onDown);
    canvas.addEventListener("mousemove", chart.onMove);
    window.addEventListener("mouseup", chart.onUp);
    chart.observer = new ResizeObserver(() => draw(chart));
    chart.observer.observe(element);
    charts.set(element, chart);
    draw(chart);
}

export function dispose(element) {
    const chart = element && charts.get(element);
    if (!chart) return;
    chart.observer.disconnect();
    window.removeEventListener("mouseup", chart.onUp);
    chart.canvas.remove();
    charts.delete(element);
}

function point(chart, e) {
    const rect = chart.canvas.getBoundingClientRect();
    return { x: e.clientX - rect.left, y: e.clientY - rect.top };
}

function move(chart, e) {
    const at = point(chart, e);
    if (chart.start) {
        if (Math.abs(at.x - chart.start.x) > 4 || Math.abs(at.y - chart.start.y) > 4) {
            chart.box = { x0: chart.start.x, y0: chart.start.y, x1: at.x, y1: at.y };
            draw(chart);
        }
        return;
    }
    const hit = bubbleAt(chart, at);
    chart.canvas.title = hit ? plain(hit.tip) : "";
    chart.canvas.style.cursor = hit ? "pointer" : "default";
}

function up(chart, e) {
    if (!chart.start) return;
    const box = chart.box;
    const at = point(chart, e);
    chart.start = null;
    chart.box = null;
    if (box) {
        const left = Math.min(box.x0, box.x1), right = Math.max(box.x0, box.x1);
        const top = Math.min(box.y0, box.y1), bottom = Math.max(box.y0, box.y1);
        const ids = chart.bubbles
            .filter(b => b.x >= left && b.x <= right && b.y >= top && b.y <= bottom)
            .map(b => b.id);
        draw(chart);
        chart.dotnet.invokeMethodAsync("OnBrushed", ids);
        return;
    }
    const hit = bubbleAt(chart, at);
    if (hit) chart.dotnet.invokeMethodAsync("OnPointClicked", hit.id);
}

// The topmost bubble under the point, or null.
function bubbleAt(chart, at) {
    for (let i = chart.bubbles.length - 1; i >= 0; i--) {
        const b = chart.bubbles[i];
        if ((at.x - b.x) ** 2 + (at.y - b.y) ** 2 <= Math.max(b.r, 4) ** 2) return b;
    }
    return null;
}

// Tooltip markup as plain text for the canvas title.
function plain(html) {
    const div = document.createElement("div");
    div.innerHTML = String(html || "").replace(/<br\s*\/?>/gi, "\n");
    return div.textContent;
}

// The lowest and highest of the values, widened by a twentieth each side (the axes are scaled).
function range(values) {
    const finite = values.filter(Number.isFinite);
    if (finite.length === 0) return [0, 1];
    let low = Math.min(...finite), high = Math.max(...finite);
    if (low === high) { low -= 1; high += 1; }
    const pad = (high - low) / 20;
    return [low - pad, high + pad];
}

function draw(chart) {
    const { canvas, element, payload } = chart;
    const option = payload.option || {};
    const series = option.series || [];
    const scatter = series[0] || { data: [] };
    const data = scatter.data || [];
    const ratio = window.devicePixelRatio || 1;
    const width = element.clientWidth || 600, height = element.clientHeight || 400;
    canvas.width = width * ratio;
    canvas.height = height * ratio;
    const g = canvas.getContext("2d");
    g.setTransform(ratio, 0, 0, ratio, 0, 0);
    g.clearRect(0, 0, width, height);

    const grid = Object.assign({ left: 64, right: 32, top: 32, bottom: 56 }, option.grid);
    const lines = (scatter.markLine && scatter.markLine.data) || [];
    const [xLow, xHigh] = range(data.map(d => d.value[0]).concat(lines.filter(l => "xAxis" in l).map(l => l.xAxis)));
    const [yLow, yHigh] = range(data.map(d => d.value[1]).concat(lines.filter(l => "yAxis" in l).map(l => l.yAxis)));
    const plotW = Math.max(1, width - grid.left - grid.right), plotH = Math.max(1, height - grid.top - grid.bottom);
    const px = v => grid.left + (v - xLow) / (xHigh - xLow) * plotW;
    const py = v => grid.top + plotH - (v - yLow) / (yHigh - yLow) * plotH;
    const edgeX = v => v === "min" ? xLow : v === "max" ? xHigh : v;
    const edgeY = v => v === "min" ? yLow : v === "max" ? yHigh : v;

    g.font = "11px sans-serif";
    g.textBaseline = "middle";

    // The shaded quadrant.
    const area = scatter.markArea;
    if (area && area.data) {
        g.fillStyle = (area.itemStyle && area.itemStyle.color) || "rgba(76,175,80,0.08)";
        for (const [from, to] of area.data) {
            const x0 = px(edgeX(from.xAxis)), x1 = px(edgeX(to.xAxis));
            const y0 = py(edgeY(from.yAxis)), y1 = py(edgeY(to.yAxis));
            g.fillRect(Math.min(x0, x1), Math.min(y0, y1), Math.abs(x1 - x0), Math.abs(y1 - y0));
            if (from.name) { g.fillStyle = "#9AA8BF"; g.fillText(from.name, Math.min(x0, x1) + 6, Math.min(y0, y1) + 10); }
        }
    }

    // Axes, with five steps of figures and their names.
    g.strokeStyle = "#37455F";
    g.fillStyle = "#9AA8BF";
    g.lineWidth = 1;
    g.setLineDash([]);
    g.strokeRect(grid.left, grid.top, plotW, plotH);
    for (let i = 0; i <= 5; i++) {
        const xv = xLow + (xHigh - xLow) * i / 5, yv = yLow + (yHigh - yLow) * i / 5;
        g.textAlign = "center";
        g.fillText(Number(xv.toPrecision(3)).toString(), px(xv), grid.top + plotH + 12);
        g.textAlign = "right";
        g.fillText(Number(yv.toPrecision(3)).toString(), grid.left - 6, py(yv));
    }
    g.textAlign = "center";
    if (option.xAxis && option.xAxis.name) g.fillText(option.xAxis.name, grid.left + plotW / 2, grid.top + plotH + 34);
    if (option.yAxis && option.yAxis.name) {
        g.save();
        g.translate(grid.left - 44, grid.top + plotH / 2);
        g.rotate(-Math.PI / 2);
        g.fillText(option.yAxis.name, 0, 0);
        g.restore();
    }

    // The dashed reference lines.
    g.setLineDash([5, 4]);
    g.strokeStyle = "#65748F";
    for (const line of lines) {
        g.beginPath();
        if ("xAxis" in line) { g.moveTo(px(line.xAxis), grid.top); g.lineTo(px(line.xAxis), grid.top + plotH); }
        else { g.moveTo(grid.left, py(line.yAxis)); g.lineTo(grid.left + plotW, py(line.yAxis)); }
        g.stroke();
    }

    // The frontier.
    for (const extra of series.slice(1)) {
        const points = extra.data || [];
        if (points.length < 2) continue;
        g.strokeStyle = (extra.lineStyle && extra.lineStyle.color) || "#F0B429";
        g.beginPath();
        points.forEach(([x, y], i) => i === 0 ? g.moveTo(px(x), py(y)) : g.lineTo(px(x), py(y)));
        g.stroke();
    }
    g.setLineDash([]);

    // The bubbles, then the names of the leading ones.
    chart.bubbles = [];
    data.forEach((item, i) => {
        const [x, y] = item.value;
        if (!Number.isFinite(x) || !Number.isFinite(y)) return;
        const style = item.itemStyle || {};
        const bubble = {
            id: payload.ids ? payload.ids[i] : item.id,
            x: px(x), y: py(y), r: (item.symbolSize || 8) / 2,
            tip: item.tooltip && item.tooltip.formatter,
        };
        g.globalAlpha = style.opacity ?? 0.85;
        g.fillStyle = style.color || "#5D8CFF";
        g.beginPath();
        g.arc(bubble.x, bubble.y, bubble.r, 0, Math.PI * 2);
        g.fill();
        g.globalAlpha = 1;
        if (style.borderWidth) {
            g.lineWidth = style.borderWidth;
            g.strokeStyle = style.borderColor || "rgba(0,0,0,0.25)";
            g.stroke();
        }
        chart.bubbles.push(bubble);
    });
    g.fillStyle = "#E9EEF7";
    g.textAlign = "center";
    data.forEach((item, i) => {
        if (i >= (payload.labelTop || 0) || !(item.label && item.label.show)) return;
        const [x, y] = item.value;
        if (!Number.isFinite(x) || !Number.isFinite(y)) return;
        g.fillText(item.label.formatter || item.name, px(x), py(y) - (item.symbolSize || 8) / 2 - 7);
    });

    // The age legend.
    if (payload.ageBands) {
        let x = grid.left + 6;
        g.textAlign = "left";
        for (const band of payload.ageBands) {
            g.fillStyle = band.colour;
            g.fillRect(x, grid.top - 22, 10, 10);
            g.fillStyle = "#9AA8BF";
            g.fillText(band.label, x + 14, grid.top - 17);
            x += 22 + g.measureText(band.label).width;
        }
    }

    // The box being dragged.
    if (chart.box) {
        const b = chart.box;
        g.strokeStyle = "#5D8CFF";
        g.fillStyle = "rgba(93,140,255,0.12)";
        g.fillRect(Math.min(b.x0, b.x1), Math.min(b.y0, b.y1), Math.abs(b.x1 - b.x0), Math.abs(b.y1 - b.y0));
        g.strokeRect(Math.min(b.x0, b.x1), Math.min(b.y0, b.y1), Math.abs(b.x1 - b.x0), Math.abs(b.y1 - b.y0));
    }
}
