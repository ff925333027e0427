/* Chapter script shared by the paging browser and the viewer: reading styles and the positions of
   text. A position is XPATH:OFFSET, XPATH an absolute path to a text node such as
   /html/body/p[3]/text()[1]. "Document x" is a viewport x plus the current scroll offset. */
var ADVJS = window.ADVJS || {};

(function () {
    /* The viewer's own style values, one CSS rule per key, kept in one <style> element after the
       book's styles; removing a key lets the book's value show again. */
    var rules = {};
    var fontSizes = [];

    function styleElement() {
        var style = document.getElementById('advjs-style');
        if (!style) {
            style = document.createElement('style');
            style.id = 'advjs-style';
            (document.head || document.documentElement).appendChild(style);
        }
        return style;
    }

    function setRule(key, css) {
        if (css === null) delete rules[key];
        else rules[key] = css;
        var text = '';
        for (var k in rules) text += rules[k] + '\n';
        styleElement().textContent = text;
        ADVJS.layoutChanged();
    }

    function cssString(value) {
        return '"' + String(value).replace(/\\/g, '\\\\').replace(/"/g, '\\"') + '"';
    }

    function restoreFontSize() {
        for (var i = 0; i < fontSizes.length; i++) {
            var saved = fontSizes[i];
            if (saved.value) saved.element.style.setProperty('font-size', saved.value, saved.priority);
            else saved.element.style.removeProperty('font-size');
        }
        fontSizes = [];
    }

    ADVJS.layoutChanged = function () { };

    window.removeStyleAll = function (target) {
        restoreFontSize();
        rules = {};
        setRule('', null);
    };

    window.removeStyle = function (target, prop) {
        if (prop === 'font-size') {
            restoreFontSize();
            ADVJS.layoutChanged();
        } else {
            setRule(prop, null);
        }
    };

    window.removeBodyStyle = function (target, prop) {
        setRule('body:' + prop, null);
    };

    /* Every element gets n times the size the book gives it, measured with no viewer size set. */
    window.changeFontSize = function (target, n) {
        restoreFontSize();
        var elements = [document.body].concat(Array.prototype.slice.call(document.body.querySelectorAll('*')));
        var sizes = elements.map(function (e) { return parseFloat(getComputedStyle(e).fontSize); });
        elements.forEach(function (e, i) {
            fontSizes.push({ element: e, value: e.style.getPropertyValue('font-size'), priority: e.style.getPropertyPriority('font-size') });
            e.style.setProperty('font-size', (sizes[i] * n) + 'px', 'important');
        });
        ADVJS.layoutChanged();
    };

    window.changeLineHeight = function (target, n) {
        setRule('line-height', 'body, body * { line-height: ' + n + ' !important; }');
    };

    window.changeMargin = function (target, n) {
        setRule('margin-left', 'body > * { margin-left: ' + n + '% !important; }');
        setRule('margin-right', 'body > * { margin-right: ' + n + '% !important; }');
    };

    window.changeTextIndent = function (target, n) {
        setRule('text-indent', 'p { text-indent: ' + n + 'em !important; }');
    };

    window.changeMarginBottom = function (target, n) {
        setRule('margin-bottom', 'p { margin-bottom: ' + n + 'em !important; }');
    };

    window.changeParagraphAlign = function (target, align) {
        setRule('text-align', 'p { text-align: ' + align + ' !important; }');
    };

    /* path: a Windows path with \ or /, an absolute path, or a URL. */
    window.addFontStyle = function (name, path) {
        var url = String(path).replace(/\\/g, '/');
        if (/^[a-zA-Z]:\//.test(url)) url = 'file:///' + url;
        else if (url.charAt(0) === '/') url = 'file://' + url;
        setRule('font-face:' + name, '@font-face { font-family: ' + cssString(name) + '; src: url(' + cssString(encodeURI(url)) + '); }');
    };

    window.changeFontFamily = function (target, name) {
        setRule('font-family', 'body, body * { font-family: ' + cssString(name) + ' !important; }');
    };

    window.changeColor = function (target, background, foreground) {
        if (background) setRule('body:background-color', 'body { background-color: ' + background + ' !important; }');
        if (foreground) setRule('color', 'body, body * { color: ' + foreground + ' !important; }');
    };

    window.setEmptyColor = function () {
        setRule('body:background-color', null);
        setRule('color', null);
    };

    function sameStep(a, b) {
        return b.nodeType === 3 ? a.nodeType === 3 : (a.nodeType === 1 && a.localName === b.localName);
    }

    function xPath(node) {
        var steps = [];
        for (; node && node.nodeType !== 9; node = node.parentNode) {
            var name = node.nodeType === 3 ? 'text()' : node.localName;
            var index = 1;
            for (var s = node.previousSibling; s; s = s.previousSibling) {
                if (sameStep(s, node)) index++;
            }
            steps.unshift(name === 'html' || name === 'body' ? name : name + '[' + index + ']');
        }
        return '/' + steps.join('/');
    }

    function nodeOf(path) {
        if (!path || path.charAt(0) !== '/') return null;
        var steps = path.split('/');
        var node = document;
        for (var i = 1; i < steps.length; i++) {
            var m = /^([^\[\]]+)(?:\[(\d+)\])?$/.exec(steps[i]);
            if (!m) return null;
            var wanted = m[2] ? parseInt(m[2], 10) : 1;
            var found = null;
            for (var c = node.firstChild; c && !found; c = c.nextSibling) {
                var match = m[1] === 'text()' ? c.nodeType === 3 : (c.nodeType === 1 && c.localName === m[1]);
                if (match && --wanted === 0) found = c;
            }
            if (!found) return null;
            node = found;
        }
        return node;
    }

    function nodeLength(node) {
        return node.nodeType === 3 ? node.length : node.childNodes.length;
    }

    function rangeOf(startXPath, endXPath, startOffset, endOffset) {
        var start = nodeOf(startXPath);
        var end = nodeOf(endXPath);
        if (!start || !end) return null;
        var range = document.createRange();
        range.setStart(start, Math.max(0, Math.min(startOffset, nodeLength(start))));
        range.setEnd(end, Math.max(0, Math.min(endOffset, nodeLength(end))));
        return range.collapsed ? null : range;
    }

    /* The boxes of the text inside a range, line by line and column by column, in document
       order; element boxes are left out so that nothing is counted twice. */
    function textRects(range) {
        var rects = [];
        var root = range.commonAncestorContainer;
        var walker = document.createTreeWalker(root.nodeType === 3 ? root.parentNode : root, NodeFilter.SHOW_TEXT);
        for (var t = walker.nextNode(); t; t = walker.nextNode()) {
            if (!range.intersectsNode(t)) continue;
            var part = document.createRange();
            part.selectNodeContents(t);
            if (t === range.startContainer) part.setStart(t, range.startOffset);
            if (t === range.endContainer) part.setEnd(t, range.endOffset);
            var list = part.getClientRects();
            for (var i = 0; i < list.length; i++) {
                if (list[i].width > 0 || list[i].height > 0) rects.push(list[i]);
            }
        }
        return rects;
    }

    function nodeRects(node) {
        if (node.nodeType === 3) {
            var range = document.createRange();
            range.selectNodeContents(node);
            return textRects(range);
        }
        return Array.prototype.slice.call(node.getClientRects());
    }

    function documentX(viewportX) {
        return viewportX + window.pageXOffset;
    }

    ADVJS.DOMUtils = {
        xPath: xPath,
        nodeOf: nodeOf,
        rangeOf: rangeOf,
        textRects: textRects,
        documentX: documentX,

        xPathNodeLeft: function (xpath) {
            var node = nodeOf(xpath);
            var rects = node ? nodeRects(node) : [];
            return rects.length ? documentX(rects[0].left) : 0;
        },

        idNodeLeft: function (id) {
            var element = document.getElementById(id);
            var rects = element ? nodeRects(element) : [];
            return rects.length ? documentX(rects[0].left) : 0;
        },

        selectionNodeLeft: function (startXPath, endXPath, startOffset, endOffset) {
            var range = rangeOf(startXPath, endXPath, startOffset, endOffset);
            var rects = range ? textRects(range) : [];
            return rects.length ? documentX(rects[0].left) : 0;
        },

        selectionNodeRight: function (startXPath, endXPath, startOffset, endOffset) {
            var range = rangeOf(startXPath, endXPath, startOffset, endOffset);
            var rects = range ? textRects(range) : [];
            return rects.length ? documentX(rects[rects.length - 1].right) : 0;
        }
    };
})();
