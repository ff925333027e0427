/* The viewer's own part of the chapter script; Properties.Resources serves it after the paging
   script, whose styles and positions it builds on. It pages the chapter, draws the scrap, search
   and read-aloud marks and calls back BraroliaViewerBound. */
(function () {
    var dom = ADVJS.DOMUtils;

    function bound() {
        return window.BraroliaViewerBound;
    }

    /* One page is the body width plus the column gap (0 in single view). */
    function pageWidth() {
        var style = getComputedStyle(document.body);
        return parseFloat(style.width) + (parseFloat(style.columnGap) || 0);
    }

    /* The window stops a scroll at its scroll width less the viewport width, short of a last
       page that is not full: html is widened so that any offset can show, while body keeps the
       width of the text. */
    function show(offset) {
        var html = document.documentElement;
        var needed = offset + window.innerWidth;
        if (html.scrollWidth < needed) html.style.minWidth = needed + 'px';
        window.scrollTo(offset, 0);
        return offset;
    }

    /* Marks lie in a layer outside body, behind the text, so that neither the text nodes nor
       body's scroll width change. Each mark keeps its range and is drawn again after a relayout. */
    var marks = {};
    var searchCount = 0;

    function layer() {
        var element = document.getElementById('advjs-marks');
        if (!element) {
            element = document.createElement('div');
            element.id = 'advjs-marks';
            element.style.cssText = 'position: absolute; left: 0; top: 0; width: 0; height: 0; z-index: -1; pointer-events: none;';
            document.documentElement.appendChild(element);
        }
        return element;
    }

    function erase(id) {
        var mark = marks[id];
        if (mark) {
            mark.elements.forEach(function (e) { e.parentNode.removeChild(e); });
            delete marks[id];
        }
    }

    function render(mark) {
        mark.elements.forEach(function (e) { e.parentNode.removeChild(e); });
        mark.elements = [];
        mark.boxes = [];
        var range = dom.rangeOf(mark.startXPath, mark.endXPath, mark.startOffset, mark.endOffset);
        var rects = range ? dom.textRects(range) : [];
        rects.forEach(function (r) {
            var box = { left: dom.documentX(r.left), top: r.top + window.pageYOffset, width: r.width, height: r.height };
            var element = document.createElement('div');
            element.className = 'advjs-mark';
            element.setAttribute('data-id', mark.id);
            var lineHeight = Math.max(2, Math.round(r.height / 12));
            element.style.cssText = 'position: absolute; left: ' + box.left + 'px; width: ' + box.width + 'px; ' +
                (mark.isLine ? 'top: ' + (box.top + box.height - lineHeight) + 'px; height: ' + lineHeight + 'px;'
                             : 'top: ' + box.top + 'px; height: ' + box.height + 'px;');
            element.style.backgroundColor = mark.color;
            layer().appendChild(element);
            mark.elements.push(element);
            mark.boxes.push(box);
        });
        return mark;
    }

    function draw(id, group, color, startXPath, endXPath, startOffset, endOffset, isLine) {
        erase(id);
        marks[id] = render({
            id: id, group: group, color: color, startXPath: startXPath, endXPath: endXPath,
            startOffset: startOffset, endOffset: endOffset, isLine: isLine == 1, elements: []
        });
        return marks[id];
    }

    function eraseGroup(group) {
        Object.keys(marks).forEach(function (id) {
            if (marks[id].group === group) erase(id);
        });
    }

    ADVJS.layoutChanged = function () {
        Object.keys(marks).forEach(function (id) { render(marks[id]); });
    };

    dom.scrollWidth = function () {
        return document.body.scrollWidth;
    };

    dom.scrollPage = function (index) {
        return show(index * pageWidth());
    };

    /* The first text node, in document order, whose first box starts at or after document x. */
    dom.pageFirstXPath = function (x) {
        var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
        for (var t = walker.nextNode(); t; t = walker.nextNode()) {
            if (!/\S/.test(t.data)) continue;
            var range = document.createRange();
            range.selectNodeContents(t);
            var rects = dom.textRects(range);
            if (rects.length && dom.documentX(rects[0].left) >= x - 0.5) return dom.xPath(t);
        }
        return '';
    };

    dom.pageFirstId = function (width) {
        var from = window.pageXOffset;
        var ids = [];
        Array.prototype.forEach.call(document.body.querySelectorAll('[id]'), function (e) {
            var rects = e.getClientRects();
            if (rects.length) {
                var left = dom.documentX(rects[0].left);
                if (left >= from && left < from + width) ids.push(e.id);
            }
        });
        return ids;
    };

    dom.resizing = function (offset, width, height, columnWidth) {
        var body = document.body;
        body.style.width = width;
        body.style.height = height;
        body.style.columnWidth = columnWidth;
        document.documentElement.style.minWidth = '';
        ADVJS.layoutChanged();
        return show(offset);
    };

    /* Forced column breaks after the text fill the last page and one more. */
    dom.setEmptyPage = function () {
        var body = document.body;
        var style = getComputedStyle(body);
        var gap = parseFloat(style.columnGap) || 0;
        var column = parseFloat(style.columnWidth) + gap;
        var page = pageWidth();
        var perPage = Math.max(1, Math.round(page / column));
        var pages = Math.ceil(body.scrollWidth / page);
        var columns = Math.ceil((body.scrollWidth + gap) / column - 0.01);
        for (var i = columns; i < (pages + 1) * perPage; i++) {
            var empty = document.createElement('div');
            empty.className = 'advjs-empty';
            empty.style.cssText = 'break-before: column; height: 1px;';
            body.appendChild(empty);
        }
        return Math.ceil(body.scrollWidth / page);
    };

    ADVJS.ScrapUtils = {
        draw: function (id, color, startXPath, endXPath, startOffset, endOffset, isLine) {
            draw(id, 'scrap', color, startXPath, endXPath, startOffset, endOffset, isLine);
        },
        remove: function (id) {
            erase(id);
        },
        removeAll: function () {
            eraseGroup('scrap');
        },
        setBackground: function (id, color) {
            var mark = marks[id];
            if (mark) {
                mark.color = color;
                mark.elements.forEach(function (e) { e.style.backgroundColor = color; });
            }
        },
        selectedText: function () {
            return window.getSelection().toString();
        },
        removeSelection: function () {
            window.getSelection().removeAllRanges();
        }
    };

    ADVJS.SearchUtils = {
        draw: function (color, startXPath, endXPath, startOffset, endOffset, isLine) {
            draw('search_' + (++searchCount), 'search', color, startXPath, endXPath, startOffset, endOffset, isLine);
        },
        remove: function () {
            eraseGroup('search');
        }
    };

    ADVJS.TtsUtils = {
        draw: function (color, startXPath, endXPath, startOffset, endOffset, isLine) {
            var mark = draw('tts', 'tts', color, startXPath, endXPath, startOffset, endOffset, isLine);
            return mark.boxes.length ? mark.boxes[0].left : 0;
        },
        remove: function () {
            erase('tts');
        }
    };

    /* A selection boundary as a position in a text node: a boundary between elements moves to
       the text that follows it (start) or precedes it (end). */
    function position(container, offset, isStart) {
        if (container.nodeType !== 3) {
            var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
            var text = null;
            var boundary = document.createRange();
            boundary.setStart(container, offset);
            for (var t = walker.nextNode(); t; t = walker.nextNode()) {
                var after = boundary.comparePoint(t, 0) >= 0;
                if (isStart && after) { text = t; break; }
                if (!isStart && !after) text = t;
                if (!isStart && after) break;
            }
            if (!text) return null;
            container = text;
            offset = isStart ? 0 : text.length;
        }
        return dom.xPath(container) + ':' + offset;
    }

    document.addEventListener('mouseup', function () {
        var selection = window.getSelection();
        if (!selection.rangeCount || selection.isCollapsed || !bound()) return;
        var range = selection.getRangeAt(0);
        var start = position(range.startContainer, range.startOffset, true);
        var end = position(range.endContainer, range.endOffset, false);
        if (start && end) bound().onTextSelected(start, end, selection.toString());
    });

    document.addEventListener('click', function (e) {
        if (!bound() || !window.getSelection().isCollapsed) return;
        var x = dom.documentX(e.clientX);
        var y = e.clientY + window.pageYOffset;
        var ids = Object.keys(marks);
        for (var i = 0; i < ids.length; i++) {
            var mark = marks[ids[i]];
            if (mark.group !== 'scrap') continue;
            for (var j = 0; j < mark.boxes.length; j++) {
                var b = mark.boxes[j];
                if (x >= b.left && x <= b.left + b.width && y >= b.top && y <= b.top + b.height) {
                    bound().onScrapSelected(mark.id);
                    return;
                }
            }
        }
    });

    window.onChapterLink = function (href) {
        if (bound()) bound().onChapterLink(href);
    };

    window.onImageClick = function (src) {
        if (bound()) bound().onImageClick(src);
    };

    function loaded() {
        if (bound()) bound().onLoaded();
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', loaded);
    else loaded();
})();
